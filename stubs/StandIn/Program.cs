// Stand-in console: starts Discord (REST + gateway), the RSI site and SQL Server on 127.0.0.1 as standin.json says
// (--fresh: start from a new database), then plays the people of the guild: each line read is
// "NAME: TEXT" (NAME posts TEXT in #general) or "NAME #CHANNEL: TEXT"; @name and #channel become mentions.
using System;
using System.Linq;
using System.Threading;

namespace StandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var settings = StandInSettings.Load();
            if (args.Contains("--fresh")) settings.FreshDatabase = true;
            using var host = StandInHost.Start(settings);
            Console.WriteLine($"Discord API {host.DiscordApi} (gateway {host.GatewayUrl}), RSI site {host.RsiSite}, SQL Server 127.0.0.1,{host.SqlPort}");
            Console.WriteLine("members: " + string.Join(", ", host.Guild.Members.Skip(1).Select(m => m.Name)));
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0) host.Post(line);
            Thread.Sleep(Timeout.Infinite);   // no more input (stdin closed): keep standing in
        }
    }
}
