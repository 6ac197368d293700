// Stand-in for Discord's gateway (wss://gateway.discord.gg): JSON over a plain ws:// WebSocket, sent as
// uncompressed TEXT frames (Discord.Net only inflates binary frames). HELLO, IDENTIFY -> READY + GUILD_CREATE,
// heartbeats acknowledged, and the dispatches the host hands it (MESSAGE_CREATE, GUILD_MEMBER_UPDATE).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace StandIn
{
    sealed class DiscordGateway
    {
        sealed class Session { public WebSocket Ws; public int Seq; public bool Identified; public Channel<string> Out = System.Threading.Channels.Channel.CreateUnbounded<string>(); }

        readonly StandInHost host;
        readonly List<Session> sessions = new List<Session>();

        public DiscordGateway(StandInHost host) { this.host = host; }

        static void Send(Session s, int op, string t, object d)
        {
            lock (s) s.Out.Writer.TryWrite(JsonSerializer.Serialize(new { op, d, s = t == null ? (int?)null : ++s.Seq, t }));
        }

        public void Dispatch(string t, JsonNode d)
        {
            lock (sessions) foreach (var s in sessions) if (s.Identified) Send(s, 0, t, d);
        }

        public async Task Serve(WebSocket ws)
        {
            var s = new Session { Ws = ws };
            lock (sessions) sessions.Add(s);
            var sender = Task.Run(async () =>
            {
                await foreach (var text in s.Out.Reader.ReadAllAsync())
                    await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            });
            Send(s, 10, null, new { heartbeat_interval = 41250 });
            var buffer = new byte[65536];
            var frame = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    frame.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var msg = JsonNode.Parse(frame.ToArray());
                    frame.SetLength(0);
                    switch ((int)msg["op"])
                    {
                        case 1: Send(s, 11, null, null); break;   // heartbeat -> ack
                        case 2: Identify(s); break;
                        case 3: break;                            // presence update: nothing to keep
                        case 6: Send(s, 9, null, false); break;   // resume: not kept, so invalid session -> identify again
                        // Discord closes the connection with code 4001 for an unknown opcode; here
                        // it is only logged and the session goes on.
                        default: host.Log($"[not stood in] gateway op {msg["op"]}: {msg["d"]?.ToJsonString()}"); break;
                    }
                }
            }
            catch (Exception) { }   // the bot went away, or the stand-in stops
            lock (sessions) sessions.Remove(s);
            s.Out.Writer.TryComplete();
            try { await sender; } catch (Exception) { }
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            host.Log("[gateway] the bot disconnected");
        }

        public void Close()
        {
            lock (sessions) foreach (var s in sessions) s.Ws.Abort();
        }

        /// <summary>
        /// The IDENTIFY payload is never read, so any token is accepted, whereas Discord closes the
        /// connection with code 4004 for a bad one.
        /// </summary>
        void Identify(Session s)
        {
            var g = host.Guild;
            lock (g)
            {
                Send(s, 0, "READY", new
                {
                    v = 10, user = g.UserJson(g.Bot), guilds = new[] { new { id = g.Id, unavailable = true } },
                    session_id = Guid.NewGuid().ToString("N"), resume_gateway_url = host.GatewayUrl, session_type = "normal",
                    private_channels = new object[0], relationships = new object[0], presences = new object[0],
                    application = new { id = g.Bot.Id, flags = 0 }, shard = new[] { 0, 1 }
                });
                Send(s, 0, "GUILD_CREATE", g.GuildJson());
                s.Identified = true;
            }
            host.Log("[gateway] the bot identified and got the guild");
            host.Identified.TrySetResult(true);
        }
    }
}
