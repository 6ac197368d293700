// Stand-in for Discord's REST API (https://discord.com/api/v10/): only the calls the bot makes, answered from
// the guild's state as Discord answers them. Any other call is printed as not stood in and answered 404.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StandIn
{
    static class DiscordRest
    {
        public static async Task Handle(HttpContext ctx, StandInHost host)
        {
            var g = host.Guild;
            // The Authorization header is never read, so any token gets an answer, whereas Discord
            // replies 401 Unauthorized.
            string method = ctx.Request.Method, path = ctx.Request.Path.Value;
            string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            string call = Regex.Replace(path, @"^/api/v\d+/", "").TrimEnd('/');
            Match m(string pattern) => Regex.Match(call, "^" + pattern + "$");
            Match x;
            object reply;
            int status = 200;
            object Error(int code, string message) { status = 404; return new { message, code }; }
            lock (g)
            {
                if (method == "GET" && call == "users/@me")
                    reply = g.UserJson(g.Bot);
                else if (method == "GET" && (call == "gateway" || call == "gateway/bot"))
                    reply = new { url = host.GatewayUrl, shards = 1, session_start_limit = new { total = 1000, remaining = 1000, reset_after = 0, max_concurrency = 1 } };
                else if (method == "POST" && (x = m(@"channels/(\d+)/messages")).Success)
                    reply = host.BotPosts(x.Groups[1].Value, JsonNode.Parse(body)) ?? Error(10003, "Unknown Channel");
                else if (method == "POST" && call == "users/@me/channels")
                    reply = host.OpenDm((string)JsonNode.Parse(body)["recipient_id"]) ?? Error(10013, "Unknown User");
                else if ((method == "PUT" || method == "DELETE") && (x = m(@"guilds/(\d+)/members/(\d+)/roles/(\d+)")).Success)
                {
                    string error = host.SetRole(x.Groups[2].Value, x.Groups[3].Value, method == "PUT");
                    status = 204;
                    reply = error == null ? null : Error(10007, error);
                }
                else if (method == "GET" && (x = m(@"guilds/(\d+)/members/(\d+)")).Success && x.Groups[1].Value == g.Id)
                    reply = g.MemberById(x.Groups[2].Value) is Member member ? g.MemberJson(member) : Error(10007, "Unknown Member");
                else
                {
                    host.Log($"[not stood in] {method} {path} {body}");
                    reply = Error(0, "404: Not Found");
                }
            }
            ctx.Response.StatusCode = status;
            if (reply != null)
            {
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(JsonSerializer.Serialize(reply));
            }
        }
    }
}
