/*
 * Walks newcomers through setup: the welcome a manager posts, the path commands that swap setup
 * roles, the handle check against the RSI citizen page, and the finishing command that grants
 * membership or contractor roles. Each step's reply is found by a phrase such as STEP 2 or STEP 3,
 * and roles are read through HasRole, or WaitForRole where the bot grants them after answering.
 * Setup-only commands refuse callers not in setup, checked with a member who never started it.
 */
using Xunit;

namespace HumanResources.Tests
{
    public class NewcomerTests : BotTest
    {
        public NewcomerTests(BotFixture bot) : base(bot) { }

        [Fact]
        public void WelcomePostsTheSetupAndGivesNewbie_ButNotForHumanResources()
        {
            // hr is refused and gets no Newbie role given to the newcomer.
            Assert.Contains(Denied, Say("hr: !welcome @newcomer", Denied).Text);
            Assert.False(Discord.HasRole("newcomer", "Newbie"));

            // The welcome embed's text is the newcomer's mention; Newbie is awaited since it may
            // arrive after the embed.
            var welcome = Say("manager: !welcome @newcomer", m => m.Author == "Welcome to Stonefield!");
            Assert.Equal("@newcomer", welcome.Text);
            Assert.True(Discord.WaitForRole("newcomer", "Newbie"));
        }

        [Fact]
        public void EachPathSwapsTheSetupRole_OnlyDuringSetup()
        {
            // Each path command replaces whatever setup role the visitor holds; !friendly leads
            // back to setup-contractor like !contractor.
            Say("visitor: !contractor", "STEP 2");
            Assert.True(Discord.HasRole("visitor", "setup-contractor"));
            Say("visitor: !joiningOrg", "STEP 2");
            Assert.True(Discord.HasRole("visitor", "setup-intern"));
            Assert.False(Discord.HasRole("visitor", "setup-contractor"));
            Say("visitor: !verify", "STEP 2");
            Assert.True(Discord.HasRole("visitor", "setup-verify"));
            Assert.False(Discord.HasRole("visitor", "setup-intern"));
            Say("visitor: !friendly", "STEP 2");
            Assert.True(Discord.HasRole("visitor", "setup-contractor"));
            Assert.False(Discord.HasRole("visitor", "setup-verify"));

            // nobody never began setup, so the command refuses and grants nothing.
            Say("nobody: !contractor", "This is only performed during setup 2.");
            Assert.False(Discord.HasRole("nobody", "setup-contractor"));
        }

        [Fact]
        public void HandleAnswersByTheCitizenPage()
        {
            Add("visitor2");
            Say("visitor2: !joiningOrg", "STEP 2");
            // The reply depends on the handle: NoSuchCitizen errors, DriftRunner answers with two
            // spaces before "still", SpaceCadet is accepted.
            Say("visitor2: !handle NoSuchCitizen", "There was an error with your handle");

            Say("visitor2: !handle DriftRunner", "(still  pending)");

            // The mark comes before SpaceCadet so the manager notice in applications, which may
            // follow the reply, is still found.
            int mark = Discord.Mark;
            Say("visitor2: !handle SpaceCadet", "(you should do this now)");
            var notice = Discord.WaitFor(m => m.Author == "visitor2 is pending acceptance to the organization.", mark);
            Assert.Equal("applications", notice.Channel);
            Assert.Equal("@Manager", notice.Text);
            Assert.Equal("SpaceCadet", Stored("visitor2", "spectrumHandle"));

            // Outside setup !handle is refused.
            Say("nobody: !handle SpaceCadet", "This is only performed during setup.");
        }

        [Fact]
        public void HandleCompletesTheContractorAndVerifyPaths()
        {
            Say("visitor3: !contractor", "STEP 2");
            // On the contractor path the first embed reply, any message with an author, must be
            // Complete.
            Assert.Equal("Complete", Say("visitor3: !handle DriftRunner", m => m.Author != null).Author);

            Say("visitor4: !verify", "STEP 2");
            Say("visitor4: !handle DriftRunner", "You are now verified!");
            // After verifying, an unknown handle still gets the error.
            Say("visitor4: !handle NoSuchCitizen", "There was an error with your handle");
        }

        [Fact]
        public void FinishedMakesAnInternOrAContractor_Once()
        {
            // visitor5 is stored first, since finishing as an intern writes rank Intern and
            // numlead 0 to its row.
            Add("visitor5");
            Say("visitor5: !joiningOrg", "STEP 2");
            Say("visitor5: !handle SpaceCadet", "STEP 3");
            var announcement = Say("visitor5: !finished", m => m.Author == "Everybody welcome our newest intern!");
            Assert.Equal("welcome-members", announcement.Channel);
            // RalraVia is awaited; the other role checks run only after it has arrived.
            Assert.True(Discord.WaitForRole("visitor5", "RalraVia"));
            Assert.True(Discord.HasRole("visitor5", "Intern"));
            Assert.False(Discord.HasRole("visitor5", "Newbie"));
            Assert.Equal("Intern", Stored("visitor5", "rank"));
            Assert.Equal(0, Stored("visitor5", "numlead"));
            // A second !finished is refused because setup has ended.
            Say("visitor5: !finished", "This is only performed during setup.");

            Say("visitor6: !contractor", "STEP 2");
            // The contractor path announces in welcome-contractors and removes setup-contractor.
            var contractor = Say("visitor6: !finished", m => m.Author == "Everybody welcome our newest contractor!");
            Assert.Equal("welcome-contractors", contractor.Channel);
            Assert.True(Discord.WaitForRole("visitor6", "Contractor"));
            Assert.False(Discord.HasRole("visitor6", "setup-contractor"));
        }
    }
}
