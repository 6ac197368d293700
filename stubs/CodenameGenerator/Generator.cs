// Stand-in for the CodenameGenerator package, which NuGet does not serve here: only what the bot calls.
// Generate() draws a random adjective and noun from the word lists and joins them by Separator in the Casing.
using System;
using CodenameGenerator.Lib;

namespace CodenameGenerator
{
    public enum Casing { LowerCase, UpperCase }

    public class Generator
    {
        private static readonly Random random = new Random();

        public Casing Casing { get; set; } = Casing.LowerCase;
        public string Separator { get; set; } = " ";

        public string Generate()
        {
            string name;
            lock (random)
                name = WordLists.Adjectives[random.Next(WordLists.Adjectives.Length)] + Separator + WordLists.Nouns[random.Next(WordLists.Nouns.Length)];
            return Casing == Casing.UpperCase ? name.ToUpperInvariant() : name.ToLowerInvariant();
        }
    }
}

namespace CodenameGenerator.Lib
{
    public static class WordLists
    {
        public static readonly string[] Adjectives =
        {
            "amber", "silent", "crimson", "distant", "frozen", "golden", "hidden", "iron", "lunar", "northern",
            "quiet", "rapid", "scarlet", "shadow", "solar", "stellar", "swift", "twin", "violet", "wandering"
        };

        public static readonly string[] Nouns =
        {
            "anvil", "comet", "falcon", "harbor", "horizon", "lantern", "meteor", "nebula", "orbit", "phoenix",
            "pulsar", "quasar", "raven", "sentinel", "spear", "tempest", "thunder", "vanguard", "viper", "zenith"
        };
    }
}
