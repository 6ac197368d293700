/*
 * Exercises the commands open to every member, and a few that are rank-gated, by posting chat
 * lines to the shared bot and checking its replies, the roles it grants and the rows it stores.
 * Say posts a line and waits for a matching reply after the current mark, SayUntil gathers every
 * reply up to one, and Sql or Stored read the database directly. All tests share one running bot
 * and database, so a test that needs a known starting value resets it itself.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HumanResources.Tests
{
    public class EveryoneTests : BotTest
    {
        public EveryoneTests(BotFixture bot) : base(bot) { }

        [Fact]
        public void HelpListsTheCommandsOfTheCallersRanks()
        {
            // Each SayUntil stops at the last line expected in that rank's help, so the text
            // checked is the whole help for that rank.
            string associate = SayUntil("associate: !help", "!interest remove");
            Assert.DoesNotContain("Mentor Commands", associate);
            string senior = SayUntil("senior: !help", "!mentor status all");
            Assert.Contains("!party up #", senior);
            string manager = SayUntil("hr: !help", "User Management Commands");
            Assert.Contains("Commands available below manager", manager);
        }

        [Fact]
        public void RandomnameGivesACodename()
        {
            // The pattern demands exactly two lowercase words after "Name: ", so digits, capitals
            // or a third word fail.
            Assert.Matches(@"^Name: [a-z]+ [a-z]+$", Say("nobody: !randomname", "Name: ").Text);
        }

        [Fact]
        public void InterestsAreRolesFromTheList()
        {
            // Adding and removing an interest toggles a role of the same name with a capital
            // initial.
            Say("associate: !interest add hauler", "hauler interest added!");
            Assert.True(Discord.HasRole("associate", "Hauler"));
            Say("associate: !interest remove hauler", "hauler interest removed!");
            Assert.False(Discord.HasRole("associate", "Hauler"));
            // Names off the list are refused, and a rank role such as Associate can't be removed
            // through !interest, so the caller keeps it.
            Say("associate: !interest add nonsense", "nonsense is not an available interest. Use !interest list to see the interests.");
            Say("associate: !interest remove associate", "associate is not an available interest.");
            Assert.True(Discord.HasRole("associate", "Associate"));
            // The list comes as an embed authored "Interests" whose first field holds every
            // interest with its bold name and description.
            Assert.Contains("**BountyHunter** - Shadow stalkers.", Say("associate: !interests list", m => m.Author == "Interests").Fields[0].Value);
        }

        /// <summary>
        /// Starts a party and takes its codename from the description: two uppercase words joined
        /// by an underscore inside doubled single quotes, or an empty string when nothing matches.
        /// </summary>
        string PartyUp(string leader, int needed)
        {
            var party = Say($"{leader}: !party up {needed}", m => m.Author == "Party Members Needed!");
            return Regex.Match(party.Description, "Codename : ''([A-Z]+_[A-Z]+)''").Groups[1].Value;
        }

        [Fact]
        public void PartyUpStartsAPartyAndCountsTheLead()
        {
            Add("intern");
            // With numlead cleared to NULL, the first lead must count from nothing to 1 and the
            // second to 2.
            Sql("UPDATE DiscordMembers SET numlead=NULL WHERE discordID=@p0", Id("intern"));
            string codename = PartyUp("intern", 3);
            Assert.Equal(3, Sql("SELECT numberNeeded FROM Parties WHERE name=@p0", codename));
            Assert.Equal("intern", Sql("SELECT leader FROM Parties WHERE name=@p0", codename));
            Assert.Equal(1, Stored("intern", "numlead"));
            PartyUp("intern", 1);
            Assert.Equal(2, Stored("intern", "numlead"));
        }

        [Fact]
        public void PartyVolunteersFillSlotsThenCountExtraPersonnel()
        {
            string codename = PartyUp("associate", 1);
            // With one slot needed, the first volunteer leaves 0 open slots and the second is
            // counted as 1 extra personnel instead.
            Assert.Equal($"Codename : ''{codename}'' now has 0 open slot(s).", Say($"intern: !party volunteer {codename}", "volunteered!").Description);
            Assert.Equal($"Codename : ''{codename}'' now has 1 extra personnel.", Say($"senior: !party volunteer {codename}", "volunteered!").Description);
            Say("senior: !party volunteer NO_SUCH", "NO_SUCH is not a party codename.");
        }

        [Fact]
        public void PartyStatusShowsLeaderVolunteersAndSlots()
        {
            string codename = PartyUp("associate2", 2);
            Say($"intern2: !party volunteer {codename}", "volunteered!");
            var status = Say($"nobody: !party status {codename}", m => m.Author == "Party, codenamed : " + codename);
            // Two slots with one volunteer leave 1 open; each volunteer name is followed by "; ".
            Assert.Equal("Leader :associate2\nVolunteers : intern2; \nOpen Slots : 1", status.Description);
            Say("nobody: !party status NO_SUCH", "NO_SUCH is not a party codename.");
        }

        [Fact]
        public void AwardsShowTenToAnEmbed()
        {
            // Clearing senior's awards makes the count exact: 11 awards must split into an embed
            // of 10 fields and a second of 1.
            Sql("DELETE FROM Awards WHERE discordID=@p0", Id("senior"));
            for (int i = 1; i <= 11; i++)
                Say($"manager: !awards add @senior Medal{i} For deed {i}", "Awarded");
            int mark = Discord.Mark;
            Say("senior: !awards myself", m => m.Author == "senior's Awards");
            // The mark is taken before the request so both embeds can be found: the search from
            // one past the mark waits for the second embed, and the first is then read back from
            // all messages since the mark.
            var second = Discord.WaitFor(m => m.Author == "senior's Awards", mark + 1);
            var first = Discord.Messages(mark).First(m => m.Author == "senior's Awards");
            Assert.Equal(10, first.Fields.Count);
            Assert.Equal("For deed 11", Assert.Single(second.Fields).Value);

            var other = Say("nobody: !award user @senior", m => m.Author == "senior's Awards");
            // The singular !award user shows another member's awards, with each field key starting
            // with the award name.
            Assert.StartsWith("Medal1 ", other.Fields[0].Key);
        }

        [Fact]
        public void AwardsAddAndRemove()
        {
            Say("associate: !awards add @intern2 Valor For courage", Denied);
            Say("hr: !awards add @intern2 Valor For courage under fire", "Awarded");
            // The stored description is all the text after the award name.
            Assert.Equal("For courage under fire", Sql("SELECT description FROM Awards WHERE discordID=@p0 AND award=@p1", Id("intern2"), "Valor"));
            Say("associate: !awards remove @intern2 Valor", Denied);
            Say("manager: !awards remove @intern2 Valor", "Removed");
            Assert.Equal(0, Sql("SELECT COUNT(*) FROM Awards WHERE discordID=@p0", Id("intern2")));
        }

        [Fact]
        public void SayPostsInTheChannel()
        {
            // The reply is matched by channel, since the bot posts the words in #applications
            // rather than answering in place.
            var said = Say("manager: !say #applications Meeting at eight", m => m.Channel == "applications");
            Assert.Equal("Meeting at eight", said.Text);
            Say("nobody: !say #general hi", Denied);
        }

        [Fact]
        public void TestSendsTheCallerADirectMessage()
        {
            // The answer is a direct message to the caller, matched by DmTo; senior's rank is
            // refused.
            Assert.Equal("Test", Say("director: !test", m => m.DmTo == "director").Text);
            Say("senior: !test", Denied);
        }
    }
}
