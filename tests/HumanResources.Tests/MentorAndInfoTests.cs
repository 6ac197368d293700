/*
 * Checks the info and mentor commands: looking up a member's stored name and id, user and channel
 * details, assigning and removing mentors, recording check-ins and the mentor reports. Replies are
 * compared with DiscordMembers columns read through Stored, so expected strings are built from the
 * database instead of fixed text. The report tests rebuild the member table through TwoMentees, so
 * they rely on no earlier rows but remove whatever other tests stored.
 */
using System;
using Xunit;

namespace HumanResources.Tests
{
    public class MentorAndInfoTests : BotTest
    {
        public MentorAndInfoTests(BotFixture bot) : base(bot) { }

        [Fact]
        public void InfoSearchShowsTheStoredNameAndId()
        {
            Add("intern");
            // With a mention, !info search shows the stored discordUserDiscr and the id; an intern
            // is refused.
            string found = Say("hr: !info search @intern", "**Username:**").Text;
            Assert.Equal($"**Username:** {Stored("intern", "discordUserDiscr")}\n**ID:** {Id("intern")}", found);
            Say("intern: !info search @intern", Denied);
            Add("hr");
            // Without a mention it reports the caller, so hr must be stored first.
            Assert.Equal($"**Username:** {Stored("hr", "discordUserDiscr")}\n**ID:** {Id("hr")}", Say("hr: !info search", "**Username:**").Text);
        }

        [Fact]
        public void InfoUserinfoShowsTheUser()
        {
            // Both whois and userinfo are tried; here the id line puts its space after the closing
            // bold marks, unlike search.
            string info = Say("manager: !info whois @associate", "**Username:**").Text;
            Assert.StartsWith("**Username:** associate#", info);
            Assert.EndsWith($"**ID: **{Id("associate")}", info);
            Say("associate: !info userinfo @manager", Denied);
        }

        [Fact]
        public void InfoChannelShowsTheChannel()
        {
            string info = Say("director: !info channel #applications", "**Name:**").Text;
            // Only the prefix is fixed; the creation time after it is not checked.
            Assert.StartsWith("**Name:** applications\n**ID:** 541978871931600946\n**Created on:** ", info);
        }

        [Fact]
        public void MentorAssignAndRemove()
        {
            Add("intern2");
            Say("senior: !mentor assign @intern2 @senior", Denied);
            Say("manager: !mentor assign @intern2 @senior", "**intern2** assigned to mentor: **senior**");
            // Assigning stores the mentor's id and its name with discriminator; removing sets both
            // columns to NULL, read back as DBNull.
            Assert.Equal(Id("senior"), Stored("intern2", "assignedToId"));
            Assert.StartsWith("senior#", (string)Stored("intern2", "assignedToName"));

            Say("senior: !mentor remove @intern2", Denied);
            Say("hr: !mentor remove @intern2", "**intern2's** mentor was removed.");
            Assert.Equal(DBNull.Value, Stored("intern2", "assignedToId"));
            Assert.Equal(DBNull.Value, Stored("intern2", "assignedToName"));
        }

        [Fact]
        public void MentorUpdateRecordsTheCheckIn()
        {
            Add("intern");
            Say("associate: !mentor update @intern", Denied);
            Say("senior: !mentor update @intern", "**intern** was last talked to on **");
            // The check-in time must be within a minute of now; Convert.ToDateTime reads it
            // whether the column holds a string or a datetime.
            Assert.True((DateTime.Now - Convert.ToDateTime(Stored("intern", "checkedOn"))).TotalMinutes < 1);
        }

        // Mentees of senior2: one checked 30 days ago (red), one just now.
        void TwoMentees()
        {
            // Deleting every member row leaves these two as senior2's only mentees, and senior2's
            // handle Guide names its report.
            Sql("DELETE FROM DiscordMembers");
            Record("senior2", "Senior Associate", 10, "Guide");
            Record("associate", "Associate", 10, "Overdue");
            Record("associate2", "Associate", 10, "Recent");
            Say("manager: !mentor assign @associate @senior2", "assigned to mentor");
            Say("manager: !mentor assign @associate2 @senior2", "assigned to mentor");
            // 30.01 days keeps the mentee just past the red threshold even after the seconds the
            // test takes; the time is written as a local-format string.
            Sql("UPDATE DiscordMembers SET checkedOn=@p0 WHERE discordID=@p1", DateTime.Now.AddDays(-30.01).ToString(), Id("associate"));
            // Updating through the bot stamps associate2's checkedOn with now, giving the blue
            // entry.
            Say("senior: !mentor update @associate2", "was last talked to on");
        }

        [Fact]
        public void MentorStatusMarksMenteesRedFrom30Days()
        {
            TwoMentees();
            var status = Say("senior: !mentor status @senior2", m => m.Author == "senior2");
            // The red key has a space after the emoji and the blue one none; fields run Overdue
            // then Recent.
            Assert.Equal(":red_circle: Overdue", status.Fields[0].Key);
            Assert.StartsWith("Last checked 30", status.Fields[0].Value);
            Assert.Equal(":large_blue_circle:Recent", status.Fields[1].Key);
            Assert.Equal("Last checked 0 days ago.", status.Fields[1].Value);
            Say("associate: !mentor status @senior2", Denied);
        }

        [Fact]
        public void MentorStatusAllListsEachSeniorsMentees()
        {
            TwoMentees();
            // The all report is matched by the embed authored with the senior's spectrum handle,
            // Guide.
            var status = Say("manager: !mentor status all", m => m.Author == "Guide");
            Assert.Equal(new[] { ":red_circle: Overdue", ":large_blue_circle:Recent" }, status.Fields.ConvertAll(f => f.Key));
        }

        [Fact]
        public void MentorUnassignedListsAssociatesWithoutMentor()
        {
            TwoMentees();
            // intern is recorded as an Associate with no mentor, so it must show as unassigned
            // while associate2, who has one, must not.
            Record("intern", "Associate", 10, "Alone");
            string report = SayUntil("senior: !mentor unassigned", Done);
            Assert.Contains($":o: **{Stored("intern", "discordUserDiscr")}** :: **Alone** Unassigned", report);
            Assert.DoesNotContain("Recent", report);
        }
    }
}
