/*
 * Covers the record-keeping commands that write DiscordMembers and related tables: adding members,
 * promotion and demotion along the rank ladder, field updates, the ledger, step bands, activity
 * checks and the chat log. Tests prepare rows directly with Sql or through Add and Record, run a
 * command as a member of some rank, then compare the reply, the roles and the stored columns.
 * Where the bot writes after answering, AssertStored polls instead of reading once. Several tests
 * delete the whole member table, so they set up every row they later read.
 */
using System;
using Xunit;

namespace HumanResources.Tests
{
    public class RecordTests : BotTest
    {
        public RecordTests(BotFixture bot) : base(bot) { }

        [Fact]
        public void AddStoresAMemberOnce()
        {
            // The row is deleted first so !add must insert it; a second add reports it already
            // exists and the count stays 1.
            Sql("DELETE FROM DiscordMembers WHERE discordID=@p0", Id("contractor"));
            Say("associate: !add @contractor", Denied);
            Say("hr: !add @contractor", "Added:  @contractor!");
            Assert.StartsWith("contractor#", (string)Stored("contractor", "discordUserDiscr"));
            Say("manager: !add @contractor", "This user has already been added!");
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM DiscordMembers WHERE discordID=@p0", Id("contractor")));
        }

        [Fact]
        public void PromoteClimbsOneRungEachTime()
        {
            Add("contractor2");
            // A contractor's first promotion gives Associate and RalraVia and drops Contractor;
            // the next gives Senior Associate. The rank is written after the reply, hence
            // AssertStored.
            Say("manager: !promote @contractor2", m => m.Author == "Welcome to RalraVia, contractor2!");
            Assert.True(Discord.HasRole("contractor2", "Associate"));
            Assert.True(Discord.HasRole("contractor2", "RalraVia"));
            Assert.False(Discord.HasRole("contractor2", "Contractor"));
            AssertStored("Associate", "contractor2", "rank");

            Say("manager: !promote @contractor2", m => m.Author == "contractor2 has promoted!");
            Assert.True(Discord.HasRole("contractor2", "Senior Associate"));
            Assert.False(Discord.HasRole("contractor2", "Associate"));
            AssertStored("Senior Associate", "contractor2", "rank");
        }

        [Fact]
        public void PromoteStoresAnInternAsAssociate()
        {
            Add("intern2");
            // An intern promoted becomes Associate with the full-member embed and loses Intern.
            Say("hr: !promote @intern2", m => m.Author == "intern2 is now a full RalraVia member!");
            Assert.True(Discord.HasRole("intern2", "Associate"));
            Assert.False(Discord.HasRole("intern2", "Intern"));
            AssertStored("Associate", "intern2", "rank");
        }

        [Fact]
        public void PromoteToManagerAndAboveNeedsAHigherRank()
        {
            // Promoting to Manager needs a director and to Director a partner; a director still
            // can't promote a Director to Partner.
            Say("manager: !promote @senior2", Denied);
            Say("director: !promote @senior2", "senior2 has promoted!");
            Assert.True(Discord.HasRole("senior2", "Manager"));

            Say("director: !promote @manager2", Denied);
            Say("partner: !promote @manager2", "manager2 has promoted!");
            Assert.True(Discord.HasRole("manager2", "Director"));
            Say("director: !promote @manager2", Denied);
            Assert.False(Discord.HasRole("manager2", "Partner"));

            // Promoting the partner is answered with an ERROR embed instead of a role change.
            Say("partner: !promote @partner", m => m.Author == "ERROR");
        }

        [Fact]
        public void DemoteStepsOneRungDown()
        {
            Add("associate3");
            // One step below Associate is Contractor, which also drops RalraVia.
            Say("manager: !demote @associate3", Done);
            Assert.True(Discord.HasRole("associate3", "Contractor"));
            Assert.False(Discord.HasRole("associate3", "Associate"));
            Assert.False(Discord.HasRole("associate3", "RalraVia"));
            Assert.Equal("Contractor", Stored("associate3", "rank"));
        }

        [Fact]
        public void DemoteOfAManagerOrDirectorNeedsAHigherRank()
        {
            // Demoting a Manager needs a director and demoting a Director needs a partner; each
            // moves exactly one rung down.
            Say("manager: !demote @manager3", Denied);
            Say("director: !demote @manager3", Done);
            Assert.True(Discord.HasRole("manager3", "Senior Associate"));
            Assert.False(Discord.HasRole("manager3", "Manager"));

            Say("director: !demote @director3", Denied);
            Say("partner: !demote @director3", Done);
            Assert.True(Discord.HasRole("director3", "Manager"));

            // Demoting nobody is answered with an ERROR embed.
            Say("manager: !demote @nobody", m => m.Author == "ERROR");
        }

        [Fact]
        public void UpdateOverwritesOneField()
        {
            Add("associate");
            // Field names are given in lowercase; the dates are read back through
            // Convert.ToDateTime and compared as midnight of that day.
            Say("manager: !update datejoined @associate 2026-01-02", Done);
            Say("manager: !update datestepincrease @associate 2026-03-04", Done);
            Say("hr: !update rank @associate Associate", Done);
            Say("hr: !update step @associate 3", Done);
            Say("hr: !update nummissions @associate 7", Done);
            Say("hr: !update numlead @associate 2", Done);
            Say("hr: !update discorduserdiscr @associate someone#1234", Done);
            Say("hr: !update spectrumhandle @associate Stargazer", Done);
            Assert.Equal(new DateTime(2026, 1, 2), Convert.ToDateTime(Stored("associate", "datejoined")));
            Assert.Equal(new DateTime(2026, 3, 4), Convert.ToDateTime(Stored("associate", "datestepincrease")));
            Assert.Equal("Associate", Stored("associate", "rank"));
            Assert.Equal(3, Stored("associate", "step"));
            Assert.Equal(7, Stored("associate", "nummissions"));
            Assert.Equal(2, Stored("associate", "numlead"));
            Assert.Equal("someone#1234", Stored("associate", "discordUserDiscr"));
            Assert.Equal("Stargazer", Stored("associate", "spectrumHandle"));

            // An associate is refused, so step stays at 3.
            Say("associate: !update step @associate 5", Denied);
            Assert.Equal(3, Stored("associate", "step"));
        }

        [Fact]
        public void LedgerAddsSubtractsAndShowsTheBalance()
        {
            // Recreating the row leaves no earlier balance: 500 added and 150 subtracted give 350
            // in both the reply and the ledger column.
            Sql("DELETE FROM DiscordMembers WHERE discordID=@p0", Id("associate"));
            Add("associate");
            Say("associate: !ledger add @associate 500", Denied);
            Say("manager: !ledger add @associate 500", Done);
            Say("hr: !ledger subtract @associate 150", Done);
            Say("manager: !ledger balance @associate", "associate's ledger balance: 350 UEC");
            Assert.Equal(350, Stored("associate", "ledger"));
        }

        [Fact]
        public void UpdateStepsFollowsTheBands()
        {
            Sql("DELETE FROM DiscordMembers");
            var members = new[] { "associate", "associate2", "intern", "senior", "contractor", "visitor" };
            // Each member is recorded as promoted that many days ago, just on either side of a
            // band edge, and member i must land on step i: 20.9 days gives step 0, 21.1 gives 1,
            // 49.1 gives 2, up to 182.1 giving 5.
            var days = new[] { 20.9, 21.1, 49.1, 84.1, 126.1, 182.1 };
            Add("senior2");
            Say("manager: !update rank @senior2 Associate", Done);
            for (int i = 0; i < members.Length; i++)
                Record(members[i], "Associate", days[i]);
            // Setting associate to step 3 first makes the report say it needs to be Step 0, so
            // steps can fall as well as rise.
            Say("manager: !update step @associate 3", Done);

            string report = SayUntil("manager: !update steps", Done);
            Assert.Contains("Needs to be Step 0", report);
            var roles = new[] { "Step I", "Step II", "Step III", "Step IV", "Step V" };
            for (int i = 0; i < members.Length; i++)
            {
                Assert.Equal(i, Stored(members[i], "step"));
                for (int r = 0; r < roles.Length; r++)
                    Assert.Equal(r == i - 1, Discord.HasRole(members[i], roles[r]));
            }
            // This refusal speaks of roles, unlike the usual Denied text.
            Say("associate: !update steps", "You do not have the roles to use this command.");
        }

        [Fact]
        public void UpdateActivityMakesMembersSilentOver30DaysInactive()
        {
            Sql("DELETE FROM DiscordMembers");
            Add("intern");
            Say("manager: !promote @intern", "intern is now a full RalraVia member!");
            Record("senior", "Senior Associate", 60);
            // senior's lastTalked is NULL, yet it must stay active.
            Sql("UPDATE DiscordMembers SET lastTalked=NULL WHERE discordID=@p0", Id("senior"));
            Record("associate", "Associate", 60);
            Record("associate2", "Associate", 60);
            // Running steps first gives associate Step II at 60 days, so the activity run can be
            // seen removing it.
            Say("manager: !update steps", Done);
            Assert.True(Discord.HasRole("associate", "Step II"));
            // 30.1 days idle crosses the 30-day line and 29.9 doesn't: associate turns inactive at
            // step 0 without Step II and with datepromoted reset to now, while associate2 keeps
            // step 2.
            Sql("UPDATE DiscordMembers SET lastTalked=@p0 WHERE discordID=@p1", DateTime.Now.AddDays(-30.1), Id("associate"));
            Sql("UPDATE DiscordMembers SET lastTalked=@p0 WHERE discordID=@p1", DateTime.Now.AddDays(-29.9), Id("associate2"));

            string report = SayUntil("manager: !update activity", Done);
            Assert.Contains("associate#", report);
            Assert.DoesNotContain("associate2#", report);
            Assert.Equal(false, Stored("associate", "active"));
            Assert.Equal(0, Stored("associate", "step"));
            Assert.False(Discord.HasRole("associate", "Step II"));
            Assert.True((DateTime.Now - Convert.ToDateTime(Stored("associate", "datepromoted"))).TotalMinutes < 5);
            Assert.Equal(true, Stored("associate2", "active"));
            Assert.Equal(2, Stored("associate2", "step"));
            // The freshly promoted intern and senior, with no lastTalked, both stay active.
            Assert.Equal(true, Stored("intern", "active"));
            Assert.Equal(true, Stored("senior", "active"));
        }

        [Fact]
        public void UpdateChatFreqLogDeletesRows30DaysOld()
        {
            long id = Id("nobody");
            // Rows 30.1 and 29.9 days old straddle the cut-off, so exactly one remains for this
            // id.
            Sql("INSERT INTO chatFreqLog (discordID, time) VALUES (@p0, @p1)", id, DateTime.Now.AddDays(-30.1));
            Sql("INSERT INTO chatFreqLog (discordID, time) VALUES (@p0, @p1)", id, DateTime.Now.AddDays(-29.9));
            Say("associate: !update chatfreqlog", Denied);
            Say("hr: !update chatfreqlog", Done);
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM chatFreqLog WHERE discordID=@p0", id));
        }

        [Fact]
        public void EveryMessageIsLoggedAndSetsLastTalked()
        {
            Add("senior");
            int before = (int)Sql("SELECT COUNT(*) FROM chatFreqLog WHERE discordID=@p0", Id("senior"));
            // A plain message, not a command, must add one chatFreqLog row and set lastTalked; the
            // count is polled since logging follows the post.
            Discord.Post("senior: good morning everyone");
            var end = DateTime.UtcNow.AddSeconds(10);
            while ((int)Sql("SELECT COUNT(*) FROM chatFreqLog WHERE discordID=@p0", Id("senior")) == before && DateTime.UtcNow < end)
                System.Threading.Thread.Sleep(50);
            Assert.Equal(before + 1, Sql("SELECT COUNT(*) FROM chatFreqLog WHERE discordID=@p0", Id("senior")));
            // lastTalked is cast straight to DateTime, so the column must come back as a datetime,
            // not a string.
            Assert.True((DateTime.Now - (DateTime)Stored("senior", "lastTalked")).TotalMinutes < 1);
        }
    }
}
