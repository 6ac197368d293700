/*
 * xUnit tests that seed DiscordMembers rows through the shared BotTest helpers, issue each
 * "!report" variant as a given speaker, and check the text of the bot's reply. Most tests empty
 * the table first so rows left by other tests don't show up in the report.
 */
using System;
using Xunit;

namespace HumanResources.Tests
{
    public class ReportTests : BotTest
    {
        public ReportTests(BotFixture bot) : base(bot) { }

        [Fact]
        public void LongReportsEachMemberInAnEmbed()
        {
            Sql("DELETE FROM DiscordMembers");
            Record("associate", "Associate", 10.2, "LongHandle");
            // The member is given no step-increase date before the long report is read.
            Sql("UPDATE DiscordMembers SET datestepincrease=NULL WHERE discordID=@p0", Id("associate"));
            var report = Say("manager: !report long", m => m.Author?.StartsWith("Discord Name : associate#") == true);
            Assert.Contains("spectrumHandle: LongHandle", report.Description);
            // The associate threshold of 49 days from the promotable test gives 49 − 10.2 = 38.8,
            // which the report shows rounded up to 39.
            Assert.Contains("Days Until Promotion : 39", report.Description);
            Assert.Contains("Days Until Step Increase : 11", report.Description);
            Assert.Contains("Chat Frequency : 0", report.Description);
        }

        [Fact]
        public void ShortReportsALineAMember()
        {
            Sql("DELETE FROM DiscordMembers");
            Record("associate", "Associate", 10.2, "NotYet");
            Record("senior", "Senior Associate", 90, "Ready");
            // The intern has 90 days, which would otherwise count as promotable, but is made
            // inactive below; the report lists it as inactive instead.
            Record("intern", "Associate", 90, "Gone");
            Sql("UPDATE DiscordMembers SET active=0 WHERE discordID=@p0", Id("intern"));

            string report = SayUntil("manager: !report short", Done);
            Assert.Contains(":red_circle: **NotYet** :: Rank: Associate :: Step:0 :: days until promotable : 39", report);
            Assert.Contains(":large_blue_circle: **Ready** :: Rank: Senior Associate :: Step:0", report);
            Assert.Contains(":black_circle:  **Gone** is inactive.", report);
            // The short report ends with a legend for the two circle colours.
            Assert.Contains(":large_blue_circle: : Promotable\n:red_circle: : Not Promotable", report);
        }

        [Fact]
        public void PromotableListsAssociatesPast49DaysAndSeniorsPast84()
        {
            Sql("DELETE FROM DiscordMembers");
            // Each pair sits 0.1 days either side of its rank's threshold, so the check covers
            // both sides of the cutoff.
            Record("associate", "Associate", 48.9, "AssociateEarly");
            Record("associate2", "Associate", 49.1, "AssociateReady");
            Record("senior", "Senior Associate", 83.9, "SeniorEarly");
            Record("senior2", "Senior Associate", 84.1, "SeniorReady");

            string report = SayUntil("director: !report promotable", Done);
            Assert.Contains("**AssociateReady** :: Rank: Associate", report);
            Assert.Contains("**SeniorReady** :: Rank: Senior Associate", report);
            // "Early" appears only in the handles of the two members below their thresholds, so
            // neither may be listed.
            Assert.DoesNotContain("Early", report);
        }

        [Fact]
        public void UserReportsTheMembersWithThatHandle()
        {
            Record("associate2", "Senior Associate", 10.2, "Wanderer");
            Sql("UPDATE DiscordMembers SET datestepincrease=NULL WHERE discordID=@p0", Id("associate2"));
            var report = Say("partner: !report user Wanderer", m => m.Description?.Contains("spectrumHandle: Wanderer") == true);
            // For a Senior Associate the threshold is 84, so 84 − 10.2 = 73.8 appears as 74.
            Assert.Contains("Days Until Promotion : 74", report.Description);
        }

        [Fact]
        public void PositionShowsPositionsAndGoalProgressByRank()
        {
            Sql("DELETE FROM DiscordMembers");
            Record("associate", "Associate", 1);
            Record("senior", "Senior Associate", 1);
            var report = Say("hr: !report positions 10 3", m => m.Author == "Job Position Information");
            Assert.Contains("Total Associates: 1", report.Description);
            Assert.Contains("Total Seniors: 1\nTotal Positions: 0\nAvailable: -1", report.Description);
            Assert.Contains("Associate Goal Progress: 1 / 8", report.Description);
            Assert.Contains("Senior Associate Goal Progress: 1 / 2", report.Description);
            Assert.Contains("Manager Goal Progress: 0 / 0", report.Description);
            // The same command sent by the associate speaker is expected to be refused.
            Say("associate: !report position 10 3", Denied);
        }
    }
}
