// Stand-in for SQL Server: speaks SQL Server's side of TDS (7.4) on 127.0.0.1 and hands each statement to SQLite.
// Enough for System.Data.SqlClient as the bot uses it: PRELOGIN (encryption not supported, so no TLS), LOGIN7 (any
// user), SQL batches and sp_executesql RPCs with typed parameters; results come back as COLMETADATA/ROW/DONE with
// SQL Server's types, a failing statement as an ERROR token carrying SQLite's message.
// T-SQL that SQLite lacks: getdate(), DATEADD(part, n, date) and ISNULL(a, b). Dates are kept as local-time text
// "yyyy-MM-dd HH:mm:ss.fff", which sorts in time order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace StandIn
{
    public sealed class SqlServer : IDisposable
    {
        const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly Regex DateAddPart = new Regex(@"\bDATEADD\s*\(\s*(\w+)\s*,", RegexOptions.IgnoreCase);
        static readonly Regex IsNullCall = new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);
        static readonly string[] StorageClasses = { "INTEGER", "REAL", "TEXT", "BLOB" };
        static readonly Regex DateText = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$");

        readonly SqliteConnection db;
        readonly object gate = new object();
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;

        public int Port { get; private set; }

        // databasePath: the SQLite file; made from the schema at schemaPath when it does not exist yet.
        public SqlServer(string databasePath, string schemaPath)
        {
            bool fresh = !File.Exists(databasePath);
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
            db.Open();
            db.CreateFunction("getdate", () => DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
            db.CreateFunction<string, long, object, string>("dateadd", DateAdd, true);
            if (fresh)
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = File.ReadAllText(schemaPath);
                    cmd.ExecuteNonQuery();
                }
        }

        // Listens on 127.0.0.1:port (0 = a free port) and returns the port it took.
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "SqlServer accept" }.Start();
            return Port;
        }

        public void Dispose()
        {
            try { listener?.Stop(); } catch (SocketException) { }
            lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
            lock (gate) db.Dispose();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                c.NoDelay = true;
                lock (clients) clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true, Name = "SqlServer client" }.Start();
            }
        }

        // One client connection: read a whole message (all its packets), answer it, repeat.
        void Serve(TcpClient client)
        {
            int packetSize = 4096;
            try
            {
                var s = client.GetStream();
                while (true)
                {
                    var msg = ReadMessage(s, out byte type);
                    if (msg == null) break;
                    byte[] reply;
                    switch (type)
                    {
                        case 0x12: reply = PreLogin(); break;
                        case 0x10:
                            // Only the packet size at LOGIN7 offset 8 is read; password and
                            // database name are ignored, so every login succeeds.
                            packetSize = Math.Clamp(BitConverter.ToInt32(msg, 8), 512, 32767);
                            reply = Login(packetSize);
                            break;
                        case 0x01:
                            int headers = BitConverter.ToInt32(msg, 0); // ALL_HEADERS
                            reply = Execute(Encoding.Unicode.GetString(msg, headers, msg.Length - headers), new List<KeyValuePair<string, object>>(), false);
                            break;
                        case 0x03: reply = Rpc(msg); break;
                        case 0x06: reply = new Tds().Done(0xFD, 0x20, 0, 0).ToArray(); break; // attention: acknowledge
                        // Other message types are answered with a bare DONE and not carried out,
                        // whereas SQL Server, for example, begins or commits a transaction on a
                        // transaction-manager request.
                        default: reply = new Tds().Done(0xFD, 0, 0, 0).ToArray(); break;
                    }
                    Send(s, reply, packetSize);
                }
            }
            catch (Exception) { } // a closed or broken connection ends its thread
            finally
            {
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        // Packets: 8-byte header (type, status, big-endian length, spid, packet id, window); status bit 1 = last
        // packet of the message. Other status bits (e.g. RESETCONNECTION) are ignored.
        static byte[] ReadMessage(Stream s, out byte type)
        {
            type = 0;
            var body = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadFull(s, header, 8)) return null;
                type = header[0];
                int len = (header[2] << 8) | header[3];
                var part = new byte[len - 8];
                if (!ReadFull(s, part, part.Length)) return null;
                body.Write(part, 0, part.Length);
                if ((header[1] & 1) != 0) return body.ToArray();
            }
        }

        static bool ReadFull(Stream s, byte[] buf, int n)
        {
            for (int got = 0; got < n;)
            {
                int k = s.Read(buf, got, n - got);
                if (k <= 0) return false;
                got += k;
            }
            return true;
        }

        static void Send(Stream s, byte[] data, int packetSize)
        {
            int max = packetSize - 8, pos = 0;
            byte id = 1;
            var all = new MemoryStream();
            do
            {
                int n = Math.Min(max, data.Length - pos);
                // Every packet carries the same SPID whichever connection it belongs to, whereas
                // SQL Server gives each session its own.
                all.Write(new byte[] { 0x04, (byte)(pos + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x34, id++, 0 });
                all.Write(data, pos, n);
                pos += n;
            } while (pos < data.Length);
            all.WriteTo(s);
        }

        static byte[] PreLogin()
        {
            // Options VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS, then terminator and data.
            var t = new Tds();
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                t.U8((byte)i).U8((byte)(offset >> 8)).U8((byte)offset).U8(0).U8((byte)data[i].Length);
                offset += data[i].Length;
            }
            t.U8(0xFF);
            foreach (var d in data) t.Bytes(d);
            return t.ToArray();
        }

        static byte[] Login(int packetSize)
        {
            var t = new Tds();
            // The database is always reported as HumanResources, whatever Initial Catalog the
            // client asked for.
            t.EnvChange(1, Utf16Bvar("HumanResources"), Utf16Bvar("master"));
            t.EnvChange(7, Bvar(Collation), Bvar(new byte[0]));
            var ack = new Tds().U8(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 }).BVarChar("Microsoft SQL Server").Bytes(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray();
            t.U8(0xAD).U16(ack.Length).Bytes(ack);
            t.EnvChange(4, Utf16Bvar(packetSize.ToString(CultureInfo.InvariantCulture)), Utf16Bvar("4096"));
            return t.Done(0xFD, 0, 0, 0).ToArray();
        }

        static byte[] Utf16Bvar(string s) => new Tds().BVarChar(s).ToArray();
        static byte[] Bvar(byte[] b) => new Tds().U8((byte)b.Length).Bytes(b).ToArray();

        // RPC: ALL_HEADERS, then the procedure (name or id; only sp_executesql, id 10), option flags and the
        // parameters: @stmt, @params (the declarations, not needed) and the named values.
        byte[] Rpc(byte[] msg)
        {
            var r = new Reader(msg, BitConverter.ToInt32(msg, 0));
            int nameLen = r.U16();
            string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Utf16(nameLen);
            r.U16();
            var values = new List<KeyValuePair<string, object>>();
            try
            {
                while (r.Pos < msg.Length && msg[r.Pos] != 0x80 && msg[r.Pos] != 0xFF)
                {
                    string name = r.Utf16(r.U8());
                    byte status = r.U8(); // flags: 0x02, a parameter sent with no value (SqlClient's for a null Value)
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
                    if ((status & 0x02) != 0)
                        return Failure("The parameterized query expects the parameter '" + name + "', which was not supplied.", true);
                }
            }
            catch (NotSupportedException e) { return Failure(e.Message, true); }
            if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || !(values[0].Value is string sql))
                return Failure("Could not find stored procedure '" + proc + "'.", true);
            return Execute(sql, values.GetRange(Math.Min(2, values.Count), Math.Max(0, values.Count - 2)), true);
        }

        // A parameter's TYPE_INFO and value, as the value SQLite gets: long, double, string, byte[] or null.
        // Dates become text in DateFormat; an integral decimal becomes a long so it equals a bigint column.
        static object ReadValue(Reader r)
        {
            byte type = r.U8();
            switch (type)
            {
                case 0x30: return (long)r.U8();                        // tinyint
                case 0x32: return (long)(r.U8() != 0 ? 1 : 0);         // bit
                case 0x34: return (long)r.I16();                       // smallint
                case 0x38: return (long)r.I32();                       // int
                case 0x7F: return r.I64();                             // bigint
                case 0x3B: return (double)BitConverter.ToSingle(r.Bytes(4), 0);
                case 0x3E: return BitConverter.ToDouble(r.Bytes(8), 0);
                case 0x3D: return FormatDate(OldDateTime(r, 8));
                case 0x26: case 0x68: case 0x6D: case 0x6F:            // intn, bitn, floatn, datetimen
                    {
                        r.U8();
                        int n = r.U8();
                        if (n == 0) return null;
                        if (type == 0x68) return (long)(r.U8() != 0 ? 1 : 0);
                        if (type == 0x6F) return FormatDate(OldDateTime(r, n));
                        if (type == 0x6D) return n == 4 ? BitConverter.ToSingle(r.Bytes(4), 0) : BitConverter.ToDouble(r.Bytes(8), 0);
                        return n == 1 ? r.U8() : n == 2 ? r.I16() : n == 4 ? r.I32() : r.I64();
                    }
                case 0x6A: case 0x6C:                                  // decimal, numeric
                    {
                        r.U8(); r.U8();
                        int scale = r.U8(), n = r.U8();
                        if (n == 0) return null;
                        bool positive = r.U8() == 1;
                        var v = new BigInteger(r.Bytes(n - 1), isUnsigned: true);
                        if (!positive) v = -v;
                        // With a nonzero scale the value becomes a double and can lose exact
                        // digits, whereas SQL Server keeps decimals exact; for example, 12.34 at
                        // scale 2 arrives as 1234 / 100.0.
                        if (scale == 0 && v >= long.MinValue && v <= long.MaxValue) return (long)v;
                        return (double)v / Math.Pow(10, scale);
                    }
                case 0x28:                                             // date
                    return r.U8() == 0 ? null : FormatDate(Date3(r));
                case 0x2A:                                             // datetime2
                    {
                        int scale = r.U8(), n = r.U8();
                        if (n == 0) return null;
                        var time = new byte[8];
                        Array.Copy(r.Bytes(n - 3), time, n - 3);
                        long units = BitConverter.ToInt64(time, 0);
                        return FormatDate(Date3(r).AddTicks(units * (long)Math.Pow(10, 7 - scale)));
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // n/var/char, var/binary
                    {
                        int max = r.U16();
                        bool binary = type == 0xA5 || type == 0xAD;
                        if (!binary) r.Bytes(5);
                        byte[] b;
                        if (max == 0xFFFF)
                        {
                            if (r.I64() == -1) return null; // PLP: total length, chunks, 0 terminator
                            var ms = new MemoryStream();
                            for (int k; (k = r.I32()) != 0;) ms.Write(r.Bytes(k));
                            b = ms.ToArray();
                        }
                        else
                        {
                            int n = r.U16();
                            if (n == 0xFFFF) return null;
                            b = r.Bytes(n);
                        }
                        return binary ? b : type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : (object)Encoding.Latin1.GetString(b);
                    }
                // Types absent above, such as money, uniqueidentifier, time and datetimeoffset,
                // fail here although SQL Server accepts them, and Rpc turns this into an error
                // reply.
                default: throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
            }
        }

        static DateTime OldDateTime(Reader r, int n)
        {
            if (n == 4) return new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16());
            int days = r.I32();
            return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round((uint)r.I32() * 10 / 3.0));
        }

        static DateTime Date3(Reader r) { var b = r.Bytes(3); return new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16); }

        static string FormatDate(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

        static DateTime? ParseDate(object v)
        {
            if (!(v is string s)) return null;
            if (DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }

        static string DateAdd(string part, long n, object date)
        {
            var d = ParseDate(date);
            if (d == null) return null;
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return FormatDate(d.Value.AddYears((int)n));
                case "month": case "mm": case "m": return FormatDate(d.Value.AddMonths((int)n));
                case "week": case "wk": case "ww": return FormatDate(d.Value.AddDays(7 * n));
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return FormatDate(d.Value.AddDays(n));
                case "hour": case "hh": return FormatDate(d.Value.AddHours(n));
                case "minute": case "mi": case "n": return FormatDate(d.Value.AddMinutes(n));
                case "second": case "ss": case "s": return FormatDate(d.Value.AddSeconds(n));
                case "millisecond": case "ms": return FormatDate(d.Value.AddMilliseconds(n));
                // Dateparts that SQL Server also accepts, such as quarter, microsecond and
                // nanosecond, throw here and end as an error reply.
                default: throw new ArgumentException("DATEADD: unknown datepart " + part);
            }
        }

        // Runs one batch (possibly several statements) in SQLite and writes SQL Server's answer. Inside an RPC the
        // statement results end with DONEINPROC, the call with RETURNSTATUS and DONEPROC.
        byte[] Execute(string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            var t = new Tds();
            // This is a plain text rewrite, applied even inside string literals: DATEADD(day, -7,
            // getdate()) becomes DATEADD('day', -7, getdate()), and ISNULL( becomes IFNULL(. Any
            // other T-SQL goes to SQLite unchanged and fails there if SQLite lacks it.
            sql = IsNullCall.Replace(DateAddPart.Replace(sql, "DATEADD('$1',"), "IFNULL(");
            try
            {
                // All client connections share this one SQLite connection, so statements run one
                // at a time. A transaction begun by one client spans every client's statements,
                // unlike SQL Server's separate sessions.
                lock (gate)
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        foreach (var p in parameters)
                            cmd.Parameters.AddWithValue(p.Key.StartsWith("@") ? p.Key : "@" + p.Key, p.Value ?? DBNull.Value);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // RecordsAffected adds up the changes of the statements run so far (-1: none changed
                            // anything); each result set is preceded by the count of the changes before it.
                            byte done = rpc ? (byte)0xFF : (byte)0xFD;
                            int reported = -1;
                            do
                                if (reader.FieldCount > 0)
                                {
                                    // Row counts go out per result set rather than per statement:
                                    // changes made by several statements before one SELECT are
                                    // summed into one DONE.
                                    if (reader.RecordsAffected > Math.Max(reported, 0))
                                        t.Done(done, 0x11, 0xC5, reader.RecordsAffected - Math.Max(reported, 0));
                                    reported = Math.Max(reported, reader.RecordsAffected);
                                    t.Done(done, 0x11, 0xC1, WriteResult(t, reader));
                                }
                            while (reader.NextResult());
                            int changed = reader.RecordsAffected;
                            bool count = changed >= 0 && (reported < 0 || changed > reported);
                            if (rpc)
                            {
                                if (count) t.Done(0xFF, 0x11, 0xC5, changed - Math.Max(reported, 0));
                                t.U8(0x79).I32(0);
                                t.Done(0xFE, 0, 0xE0, 0);
                            }
                            else t.Done(0xFD, count ? (ushort)0x10 : (ushort)0, 0xC5, count ? changed - Math.Max(reported, 0) : 0);
                        }
                    }
                return t.ToArray();
            }
            catch (Exception e) when (e is SqliteException || e is InvalidOperationException || e is ArgumentException || e is FormatException)
            {
                return Failure(e.Message, rpc, t);
            }
        }

        static byte[] Failure(string message, bool rpc, Tds t = null)
        {
            t = t ?? new Tds();
            var e = new Tds().I32(50000).U8(1).U8(16).U16(message.Length).Utf16(message).BVarChar("StandIn").BVarChar("").I32(1).ToArray();
            t.U8(0xAA).U16(e.Length).Bytes(e);
            return t.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0).ToArray();
        }

        // Column types: the declared type where SQLite has one, else judged from the values (whole numbers:
        // int, or bigint when too big; text in the date form: datetime; other text: nvarchar).
        enum Col { Int, BigInt, Bit, Float, DateTime, NVarChar }

        static Col FromDeclared(string decl)
        {
            decl = decl.ToLowerInvariant();
            if (decl == "bigint") return Col.BigInt;
            if (decl == "bit") return Col.Bit;
            if (decl.Contains("int")) return Col.Int;
            if (decl.Contains("date") || decl.Contains("time")) return Col.DateTime;
            if (decl.Contains("float") || decl.Contains("real") || decl.Contains("double") || decl.Contains("decimal") || decl.Contains("numeric") || decl.Contains("money")) return Col.Float;
            return Col.NVarChar;
        }

        static Col FromValues(List<object[]> rows, int i)
        {
            bool any = false, allInt = true, allDate = true, small = true;
            foreach (var row in rows)
            {
                var v = row[i];
                if (v is DBNull) continue;
                any = true;
                if (v is long l) { small &= l >= int.MinValue && l <= int.MaxValue; allDate = false; }
                else if (v is double) { allInt = false; allDate = false; }
                else { allInt = false; allDate &= v is string s && DateText.IsMatch(s); }
            }
            if (!any) return Col.NVarChar;
            if (allInt) return small ? Col.Int : Col.BigInt;
            if (allDate) return Col.DateTime;
            return rows.Exists(row => row[i] is double) && !rows.Exists(row => row[i] is string) ? Col.Float : Col.NVarChar;
        }

        static long WriteResult(Tds t, SqliteDataReader reader)
        {
            int n = reader.FieldCount;
            var declared = new string[n];
            for (int i = 0; i < n; i++) declared[i] = reader.GetDataTypeName(i);
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[n];
                reader.GetValues(row);
                rows.Add(row);
            }
            var cols = new Col[n];
            t.U8(0x81).U16(n);
            for (int i = 0; i < n; i++)
            {
                // Without a declared type Microsoft.Data.Sqlite names the first row's storage class in capitals
                // (the schema writes its types in lower case).
                cols[i] = Array.IndexOf(StorageClasses, declared[i]) >= 0 ? FromValues(rows, i) : FromDeclared(declared[i]);
                t.I32(0).U16(0x0001); // user type, flags: nullable
                switch (cols[i])
                {
                    case Col.Int: t.U8(0x26).U8(4); break;
                    case Col.BigInt: t.U8(0x26).U8(8); break;
                    case Col.Bit: t.U8(0x68).U8(1); break;
                    case Col.Float: t.U8(0x6D).U8(8); break;
                    case Col.DateTime: t.U8(0x6F).U8(8); break;
                    // Text columns always go out as nvarchar(max) whatever their declared length,
                    // and decimal, numeric and money columns go out as float.
                    default: t.U8(0xE7).U16(0xFFFF).Bytes(Collation); break; // nvarchar(max)
                }
                t.BVarChar(reader.GetName(i));
            }
            foreach (var row in rows)
            {
                t.U8(0xD1);
                for (int i = 0; i < n; i++) WriteValue(t, cols[i], row[i]);
            }
            return rows.Count;
        }

        static void WriteValue(Tds t, Col col, object v)
        {
            if (v is DBNull) v = null;
            switch (col)
            {
                case Col.Int:
                case Col.BigInt:
                    long? l = v is long x ? x : v is double d ? (long)d : long.TryParse(v as string, out x) ? x : (long?)null;
                    if (l == null) t.U8(0);
                    else if (col == Col.Int) t.U8(4).I32((int)l.Value);
                    else t.U8(8).I64(l.Value);
                    break;
                case Col.Bit:
                    if (v == null) t.U8(0);
                    else t.U8(1).U8(Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0 ? (byte)1 : (byte)0);
                    break;
                case Col.Float:
                    if (v == null || v is byte[]) t.U8(0);
                    else t.U8(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                    break;
                case Col.DateTime:
                    var date = ParseDate(v);
                    if (date == null) { t.U8(0); break; }
                    var dt = date.Value;
                    // The time of day is sent in datetime's 1/300-second ticks, capped at the
                    // day's last tick (86400 × 300 − 1), whereas SQL Server rounds 23:59:59.999 up
                    // to the next day.
                    uint ticks = (uint)Math.Min(Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3), 25919999);
                    t.U8(8).I32((int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays).I32((int)ticks);
                    break;
                default:
                    if (v == null) { t.I64(-1); break; } // PLP NULL
                    // A blob becomes hexadecimal text in the nvarchar column, whereas SQL Server
                    // sends varbinary bytes.
                    string s = v is double f ? f.ToString("R", CultureInfo.InvariantCulture) : v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    t.I64(s.Length * 2);
                    if (s.Length > 0) t.I32(s.Length * 2).Utf16(s);
                    t.I32(0);
                    break;
            }
        }

        // Little-endian token writer.
        sealed class Tds
        {
            readonly MemoryStream m = new MemoryStream();
            public Tds U8(byte v) { m.WriteByte(v); return this; }
            public Tds U16(int v) { m.WriteByte((byte)v); m.WriteByte((byte)(v >> 8)); return this; }
            public Tds I32(int v) => Bytes(BitConverter.GetBytes(v));
            public Tds I64(long v) => Bytes(BitConverter.GetBytes(v));
            public Tds Bytes(byte[] b) { m.Write(b, 0, b.Length); return this; }
            public Tds Utf16(string s) => Bytes(Encoding.Unicode.GetBytes(s));
            public Tds BVarChar(string s) => U8((byte)s.Length).Utf16(s);
            public Tds EnvChange(byte type, byte[] now, byte[] before) => U8(0xE3).U16(1 + now.Length + before.Length).U8(type).Bytes(now).Bytes(before);
            public Tds Done(byte token, ushort status, ushort curCmd, long rows) => U8(token).U16(status).U16(curCmd).I64(rows);
            public byte[] ToArray() => m.ToArray();
        }

        sealed class Reader
        {
            readonly byte[] b;
            public int Pos;
            public Reader(byte[] b, int pos) { this.b = b; Pos = pos; }
            public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(b, Pos, r, 0, n); Pos += n; return r; }
            public byte U8() => b[Pos++];
            public int U16() { int v = b[Pos] | b[Pos + 1] << 8; Pos += 2; return v; }
            public short I16() => (short)U16();
            public int I32() { int v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
            public long I64() { long v = BitConverter.ToInt64(b, Pos); Pos += 8; return v; }
            public string Utf16(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        }
    }
}
