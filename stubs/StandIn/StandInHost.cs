// The whole stand-in in one object: Discord (REST + gateway), the RSI site and SQL Server on 127.0.0.1,
// the guild's state, and a person's side (members posting, what the bot posted). Used by Program (console) and by tests.
//
// API for tests:
//   StandInHost.StartForTests()          all on free ports, fresh database in the temp folder (Dispose deletes it)
//   StandInHost.Start(StandInSettings)   as configured (StandInSettings.Load() reads standin.json)
//   string DiscordApi, RsiSite; int SqlPort; string ConnectionString   what to give the bot
//   bool WaitForBot(int timeoutMs)       the bot has identified and was sent its guild
//   void Post(string line)               "NAME: TEXT" (in #general) or "NAME #CHANNEL: TEXT"; @name/#channel become mentions
//   int Mark                             how many bot messages so far; pass it as 'after' to see only later ones
//   List<BotMessage> Messages(int after = 0)
//   BotMessage WaitFor(Func<BotMessage,bool> match, int after = 0, int timeoutMs = 10000)   throws TimeoutException
//   bool HasRole(string member, string role); bool WaitForRole(string member, string role, bool held = true, int timeoutMs = 10000)
//   ulong IdOf(string member)
//   Action<string> Log                   where the stand-in prints (Console by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn
{
    public sealed class StandInSettings
    {
        public int DiscordPort = 5101, RsiPort = 5102, SqlPort = 14330;
        public string Database = "standin.db";   // relative to the program's folder
        public bool FreshDatabase;

        public static StandInSettings Load() => JsonSerializer.Deserialize<StandInSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "standin.json")), new JsonSerializerOptions { IncludeFields = true });
    }

    // A message the bot posted: Channel is the channel's name, or null for a DM, whose member is DmTo.
    public sealed class BotMessage
    {
        public int Index;
        public string Channel, DmTo, Content, Text;   // Text: Content with mentions shown as @name, @Role, #channel
        public string Author, Description, Footer;    // of the first embed
        public List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();
        public override string ToString() =>
            $"[bot -> {(Channel != null ? "#" + Channel : "DM " + DmTo)}] {Text}"
            + (Author != null ? "\n    author: " + Author : "") + (Description != null ? "\n    description: " + Description : "")
            + string.Concat(Fields.Select(f => $"\n    field: {f.Key} | {f.Value}")) + (Footer != null ? "\n    footer: " + Footer : "");
    }

    sealed class NoLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken c) => Task.CompletedTask;
        public Task StopAsync(CancellationToken c) => Task.CompletedTask;
    }

    public sealed class StandInHost : IDisposable
    {
        internal readonly Guild Guild;
        internal readonly DiscordGateway Gateway;
        internal readonly TaskCompletionSource<bool> Identified = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly List<BotMessage> messages = new List<BotMessage>();
        WebApplication discord, rsi;
        SqlServer sql;
        string database;
        bool deleteDatabase;

        public Action<string> Log = Console.WriteLine;
        public string DiscordApi { get; private set; }
        public string RsiSite { get; private set; }
        public string GatewayUrl { get; private set; }
        public int SqlPort { get; private set; }
        public string ConnectionString =>
            $"Data Source=127.0.0.1,{SqlPort};User ID=humanresources;Password=standin;Connect Timeout=30;Encrypt=False";

        StandInHost()
        {
            Guild = new Guild(Path.Combine(AppContext.BaseDirectory, "guild.json"));
            Gateway = new DiscordGateway(this);
        }

        public static StandInHost StartForTests() => Start(new StandInSettings
        {
            DiscordPort = 0, RsiPort = 0, SqlPort = 0, FreshDatabase = true,
            Database = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".db")
        }, true);

        public static StandInHost Start(StandInSettings settings) => Start(settings, false);

        static StandInHost Start(StandInSettings settings, bool deleteAtEnd)
        {
            var h = new StandInHost();
            h.database = Path.Combine(AppContext.BaseDirectory, settings.Database);
            h.deleteDatabase = deleteAtEnd;
            if (settings.FreshDatabase) h.DeleteDatabase();
            h.discord = Web(settings.DiscordPort, ctx => DiscordRest.Handle(ctx, h),
                async ctx => await h.Gateway.Serve(await ctx.WebSockets.AcceptWebSocketAsync()));
            int port = new Uri(h.discord.Urls.First()).Port;
            h.DiscordApi = $"http://127.0.0.1:{port}/api/v10/";
            h.GatewayUrl = $"ws://127.0.0.1:{port}";
            h.rsi = Web(settings.RsiPort, ctx => StandIn.RsiSite.Handle(ctx, h), null);
            h.RsiSite = $"http://127.0.0.1:{new Uri(h.rsi.Urls.First()).Port}/";
            h.sql = new SqlServer(h.database, Path.Combine(AppContext.BaseDirectory, "schema.sql"));
            h.SqlPort = h.sql.Start(settings.SqlPort);
            return h;
        }

        static WebApplication Web(int port, RequestDelegate handler, RequestDelegate gateway)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, NoLifetime>();   // leave Ctrl+C and SIGTERM to end the process
            builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            if (gateway != null)
            {
                app.UseWebSockets();
                app.Use(async (ctx, next) =>
                {
                    if (ctx.WebSockets.IsWebSocketRequest) await gateway(ctx);
                    else await next(ctx);
                });
            }
            app.Run(handler);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public bool WaitForBot(int timeoutMs = 30000) => Identified.Task.Wait(timeoutMs);

        // A member posts: "NAME: TEXT" in #general, or "NAME #CHANNEL: TEXT".
        public void Post(string line)
        {
            var x = Regex.Match(line, @"^\s*([\w-]+)(?:\s+#([\w-]+))?\s*:\s?(.*)$");
            if (!x.Success) { Log("say NAME: TEXT or NAME #CHANNEL: TEXT"); return; }
            lock (Guild)
            {
                var member = Guild.MemberNamed(x.Groups[1].Value);
                string channelName = x.Groups[2].Success ? x.Groups[2].Value : "general";
                var channel = Guild.Channels.FirstOrDefault(c => c.Name == channelName && c.DmWith == null);
                if (member == null || channel == null) { Log(member == null ? "no member " + x.Groups[1].Value : "no channel #" + channelName); return; }
                Gateway.Dispatch("MESSAGE_CREATE", Guild.MessageJson(Guild.NewId(), channel, member, Guild.Mentionize(x.Groups[3].Value), null));
            }
        }

        // The bot posts in a channel (POST channels/{id}/messages): kept, printed, and answered as a message object.
        internal JsonObject BotPosts(string channelId, JsonNode body)
        {
            var c = Guild.ChannelById(channelId);
            if (c == null) return null;
            var embeds = body["embeds"] as JsonArray ?? (body["embed"] is JsonObject e ? new JsonArray(e.DeepClone()) : null);
            var msg = Guild.MessageJson(Guild.NewId(), c, Guild.Bot, (string)body["content"] ?? "", embeds);
            var embed = embeds?.FirstOrDefault();
            var kept = new BotMessage
            {
                Channel = c.DmWith == null ? c.Name : null, DmTo = c.DmWith, Content = (string)msg["content"],
                Text = Guild.Readable((string)msg["content"]), Author = (string)embed?["author"]?["name"],
                Description = (string)embed?["description"], Footer = (string)embed?["footer"]?["text"]
            };
            foreach (var f in embed?["fields"] as JsonArray ?? new JsonArray())
                kept.Fields.Add(new KeyValuePair<string, string>((string)f["name"], (string)f["value"]));
            lock (messages)
            {
                kept.Index = messages.Count;
                Log(kept.ToString());
                messages.Add(kept);
                Monitor.PulseAll(messages);
            }
            if (c.DmWith == null) Gateway.Dispatch("MESSAGE_CREATE", msg);
            return msg;
        }

        // POST users/@me/channels: the DM channel with a member (one per member, made on first use).
        internal JsonObject OpenDm(string userId)
        {
            var m = Guild.MemberById(userId);
            if (m == null) return null;
            var c = Guild.Channels.FirstOrDefault(x => x.DmWith == m.Name);
            if (c == null) Guild.Channels.Add(c = new Channel { Id = Guild.NewId(), Name = "dm-" + m.Name, DmWith = m.Name });
            return Guild.ChannelJson(c);
        }

        // PUT/DELETE guilds/{g}/members/{u}/roles/{r}: kept, printed, and told to the bot by GUILD_MEMBER_UPDATE.
        internal string SetRole(string userId, string roleId, bool give)
        {
            var m = Guild.MemberById(userId);
            var r = Guild.Roles.FirstOrDefault(x => x.Id == roleId && x.Id != Guild.Id);
            if (m == null || r == null) return m == null ? "Unknown Member" : "Unknown Role";
            bool change = m.Roles.Contains(roleId) != give;
            Log($"[role] {m.Name} {(give ? "+" : "-")} {r.Name}{(change ? "" : (give ? " (already held)" : " (not held)"))}");
            if (!change) return null;
            if (give) m.Roles.Add(roleId); else m.Roles.Remove(roleId);
            var update = Guild.MemberJson(m);
            update["guild_id"] = Guild.Id;
            Gateway.Dispatch("GUILD_MEMBER_UPDATE", update);
            return null;
        }

        public int Mark { get { lock (messages) return messages.Count; } }

        public List<BotMessage> Messages(int after = 0) { lock (messages) return messages.Skip(after).ToList(); }

        public BotMessage WaitFor(Func<BotMessage, bool> match, int after = 0, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (messages)
                while (true)
                {
                    var found = messages.Skip(after).FirstOrDefault(match);
                    if (found != null) return found;
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("no such bot message; posted since: " + string.Join("\n", messages.Skip(after)));
                    Monitor.Wait(messages, left);
                }
        }

        public bool HasRole(string member, string role)
        {
            lock (Guild) return Guild.MemberNamed(member).Roles.Contains(Guild.RoleNamed(role).Id);
        }

        public bool WaitForRole(string member, string role, bool held = true, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (HasRole(member, role) != held)
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public ulong IdOf(string member) { lock (Guild) return ulong.Parse(Guild.MemberNamed(member).Id); }

        void DeleteDatabase()
        {
            foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
                File.Delete(database + suffix);
        }

        public void Dispose()
        {
            Gateway.Close();
            discord?.StopAsync().GetAwaiter().GetResult();
            rsi?.StopAsync().GetAwaiter().GetResult();
            sql?.Dispose();
            if (deleteDatabase) DeleteDatabase();
        }
    }
}
