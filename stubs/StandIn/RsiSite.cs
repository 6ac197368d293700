// Stand-in for the RSI website's citizen pages (https://robertsspaceindustries.com/citizens/{handle}): a profile
// page with the handle and the main organisation for a citizen of guild.json, else the site's 404 page.
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StandIn
{
    static class RsiSite
    {
        public static Task Handle(HttpContext ctx, StandInHost host)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Path.Value ?? "");
            string handle = path.StartsWith("/citizens/") ? path.Substring(10).Trim('/') : null;
            var c = host.Guild.Citizens.FirstOrDefault(x => string.Equals(x.Handle, handle, StringComparison.OrdinalIgnoreCase));
            string page;
            if (c == null)
            {
                ctx.Response.StatusCode = 404;
                page = "<title>404 - Roberts Space Industries</title></head><body><div class=\"not-found\"><h1>404</h1>"
                     + "<p>The page you are looking for is not available.</p></div>";
            }
            else
            {
                string h = WebUtility.HtmlEncode(c.Handle);
                string org = c.Org == null
                    ? "<div class=\"main-org\"><div class=\"empty\">NO MAIN ORG FOUND IN PUBLIC RECORDS</div></div>"
                    : "<div class=\"main-org\"><div class=\"info\"><p class=\"entry\"><a class=\"value\" href=\"/orgs/" + c.Sid + "\">"
                      + WebUtility.HtmlEncode(c.Org) + "</a></p><p class=\"entry\"><span class=\"label\">Spectrum Identification (SID)</span>"
                      + "<strong class=\"value\">" + c.Sid + "</strong></p></div></div>";
                // The profile holds only the title, the handle entries and the main-org block, far
                // less markup than the real citizen page.
                page = $"<title>{h} | Roberts Space Industries</title></head><body><div class=\"profile\"><div class=\"info\">"
                     + $"<p class=\"entry\"><strong class=\"value\">{h}</strong></p><p class=\"entry\"><span class=\"label\">Handle name</span>"
                     + $"<strong class=\"value\">{h}</strong></p></div></div>{org}";
            }
            ctx.Response.ContentType = "text/html; charset=utf-8";
            return ctx.Response.WriteAsync("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">" + page + "</body></html>");
        }
    }
}
