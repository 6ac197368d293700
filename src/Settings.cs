/*
 * The static constructor runs on first use of any field and reads all four strings. A missing file
 * or key throws there, which surfaces as TypeInitializationException on that use and on every
 * later one.
 */
using System.IO;
using System.Text.Json;

namespace HumanResources
{
    // The bot's settings, read once from config.json beside the program.
    public static class Settings
    {
        public static string Token;
        public static string ConnectionString;
        public static string DiscordApi;
        public static string RsiSite;

        static Settings()
        {
            var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "config.json"))).RootElement;
            Token = config.GetProperty("Token").GetString();
            ConnectionString = config.GetProperty("ConnectionString").GetString();
            DiscordApi = config.GetProperty("DiscordApi").GetString();
            RsiSite = config.GetProperty("RsiSite").GetString();
        }
    }
}
