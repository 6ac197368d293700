/*
 * Implements member-facing bot commands: a role-dependent help listing, random codename
 * generation, self-assigned interest roles, group "parties" that others volunteer for, and
 * per-user awards. Each nested module adds a command prefix through its Group attribute, so "add"
 * in the interest module is invoked as "!interest add". Party and award commands keep their state
 * in SQL tables (Parties, Awards, DiscordMembers). Each command opens a fresh connection from
 * Settings.ConnectionString and opens and closes it around every statement. Nothing is shared
 * between calls except those tables, so the order of calls matters only through the rows they
 * leave behind, such as a party that must exist before anyone can volunteer.
 */
using System;
using System.Threading.Tasks;
using Discord;
using System.Collections.Generic;
using Discord.Commands;
using Discord.WebSocket;
using System.Linq;
using System.Data.SqlClient;
using CodenameGenerator;

namespace HumanResources
{
    /// <summary>
    /// Top-level command module; the nested classes below are separate modules with their own
    /// prefixes, while help and randomname answer without a prefix word.
    /// </summary>
    public class CommandsMembers : ModuleBase
    {
        /// <summary>
        /// Sends one or more embeds depending on the caller's rank roles. The checks are
        /// independent ifs rather than else-ifs, so a member holding several rank roles, for
        /// example both Associate and Senior Associate, receives every matching set of embeds, one
        /// after another.
        /// </summary>
        [Command("help")]
        public async Task help()
        {
            // Any exception, including a null user when the command is not run in a guild, is
            // logged through Feedback.Error and no reply is sent.
            try
            {
                // The cast yields null when the author is not a guild member, and the role checks
                // below then throw into the catch.
                var user = Context.User as SocketGuildUser;
                // Roles are found by exact, case-sensitive display name. A role that does not
                // exist comes back as null and matches none of the user's roles, so that rank's
                // embeds are simply skipped.
                var internrole = user.Guild.Roles.FirstOrDefault(x => x.Name == "Intern");
                var associaterole = user.Guild.Roles.FirstOrDefault(x => x.Name == "Associate");
                var seniorassociaterole = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
                var managerrole = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var directorrole = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var partnerrole = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                // Human Resources is looked up through Context.Guild rather than user.Guild; it is
                // checked only in the management branch together with Manager, Director and
                // Partner.
                var humanresourcesrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

                // Interns and Associates share the basic member list: parties, random names,
                // awards viewing and interests.
                if (user.Roles.Contains(associaterole) || user.Roles.Contains(internrole))
                {
                    EmbedBuilder builderassociate = new EmbedBuilder();
                    builderassociate.WithColor(Color.LighterGrey);
                    builderassociate.WithThumbnailUrl("https://images.example/logo.png");
                    builderassociate.WithAuthor("Commands available");
                    builderassociate.AddField("!party up #", "Starts a party with a random codename for others to join. Replace # with the amount of people needed.");
                    builderassociate.AddField("!party volunteer *X*", "Joins party '*X*'. Replace '*X*' with the name of the party you wish to join.");
                    builderassociate.AddField("!party status *X*", "Checks the status of party '*X*'. Replace '*X*' with the name of the party you wish to join.");
                    builderassociate.AddField("!randomname", "Generates a random name, much like in the party system.");
                    builderassociate.AddField("!awards myself", "Lists all the awards you have earned.");
                    builderassociate.AddField("!awards user X", "Lists all the awards of user X.");
                    builderassociate.AddField("!interest list","Lists all interests currently available.");
                    builderassociate.AddField("!interest add *X*", "Adds interest '*X*' to the user.");
                    builderassociate.AddField("!interest remove *X*", "Removes interest '*X*' to the user.");
                    await Context.Channel.SendMessageAsync("", false, builderassociate.Build());
                }
                // Senior Associates get the same basic list under a separate builder, followed by
                // a second, gold-coloured embed of the mentor commands open to their rank.
                if (user.Roles.Contains(seniorassociaterole))
                {
                    EmbedBuilder builderseniorassociate = new EmbedBuilder();
                    builderseniorassociate.WithColor(Color.LighterGrey);
                    builderseniorassociate.WithThumbnailUrl("https://images.example/logo.png");
                    builderseniorassociate.WithAuthor("Commands available");
                    builderseniorassociate.AddField("!party up #", "Starts a party with a random codename for others to join. Replace # with the amount of people needed.");
                    builderseniorassociate.AddField("!party volunteer *X*", "Joins party '*X*'. Replace '*X*' with the name of the party you wish to join.");
                    builderseniorassociate.AddField("!party status *X*", "Checks the status of party '*X*'. Replace '*X*' with the name of the party you wish to join.");
                    builderseniorassociate.AddField("!randomname", "Generates a random name, much like in the party system.");
                    builderseniorassociate.AddField("!awards myself", "Lists all the awards you have earned.");
                    builderseniorassociate.AddField("!awards user X", "Lists all the awards of user X.");
                    builderseniorassociate.AddField("!interest list", "Lists all interests currently available.");
                    builderseniorassociate.AddField("!interest add *X*", "Adds interest '*X*' to the user.");
                    builderseniorassociate.AddField("!interest remove *X*", "Removes interest '*X*' to the user.");
                    await Context.Channel.SendMessageAsync("", false, builderseniorassociate.Build());

                    //senior associate mentor
                    EmbedBuilder builderseniorassociatementor = new EmbedBuilder();
                    builderseniorassociatementor.WithColor(Color.Gold);
                    builderseniorassociatementor.WithThumbnailUrl("https://images.example/logo.png");
                    builderseniorassociatementor.WithAuthor("Mentor Commands");
                    builderseniorassociatementor.AddField("!mentor update X", "Tells the database when user X was last spoken to.");
                    builderseniorassociatementor.AddField("!mentor status Y", "Lists all the people that mentor Y is responsible for.");
                    builderseniorassociatementor.AddField("!mentor status all", "Lists all mentors and the status of the people they are responsible for.");
                    await Context.Channel.SendMessageAsync("", false, builderseniorassociatementor.Build());
                }
                // Management and Human Resources receive five embeds in order: the basic member
                // list, user management, database fields, informative reports and the full mentor
                // command set. Those commands are handled outside this module; this method only
                // describes them.
                if (user.Roles.Contains(managerrole) || user.Roles.Contains(directorrole) || user.Roles.Contains(partnerrole) || user.Roles.Contains(humanresourcesrole))
                {
                    EmbedBuilder builder_member = new EmbedBuilder();
                    builder_member.WithColor(Color.LighterGrey);
                    builder_member.WithThumbnailUrl("https://images.example/logo.png");
                    builder_member.WithAuthor("Commands available below manager");
                    builder_member.AddField("!party up #", "Starts a party with a random codename for others to join. Replace # with the amount of people needed.");
                    builder_member.AddField("!party volunteer *X*", "Joins party '*X*'. Replace '*X*' with the name of the party you wish to join.");
                    builder_member.AddField("!party status *X*", "Checks the status of party '*X*'. Replace '*X*' with the name of the party you wish to join.");
                    builder_member.AddField("!randomname", "Generates a random name, much like in the party system.");
                    builder_member.AddField("!awards myself", "Lists all the awards you have earned.");
                    builder_member.AddField("!awards user X", "Lists all the awards of user X.");
                    builder_member.AddField("!interest list", "Lists all interests currently available.");
                    builder_member.AddField("!interest add *X*", "Adds interest '*X*' to the user.");
                    builder_member.AddField("!interest remove *X*", "Removes interest '*X*' to the user.");
                    await Context.Channel.SendMessageAsync("", false, builder_member.Build());

                    EmbedBuilder builder_user = new EmbedBuilder();
                    builder_user.WithColor(Color.Gold);
                    builder_user.WithThumbnailUrl("https://images.example/logo.png");
                    builder_user.WithAuthor("User Management Commands");
                    builder_user.AddField("!say Y X", "A test command used to make the bot repeat comment X in channel Y.");
                    builder_user.AddField("!update steps", "Sifts through and increases all eligible users' steps.");
                    builder_user.AddField("!ledger add X #", "Adds # amount to X user's ledger.");
                    builder_user.AddField("!ledger subtract X #", "Subtracts # amount to X user's ledger.");
                    builder_user.AddField("!ledger balance X", "Shows X user's current ledger balance.");
                    builder_user.AddField("!welcome X","Begins the welcoming program to get the user setup for the organization.");
                    builder_user.AddField("!promote X", "Promotes an individual, updating the database with the appropriate information.");
                    builder_user.AddField("!demote X", "Demotes an individual, updating the database with the appropriate information.");
                    builder_user.AddField("!awards add X Y Z", "Replace X with the user, Y with the title of the award(no spaces are allowed, and Z with a description of the award.");
                    builder_user.AddField("!awards remove X Y", "Replace X with the user and Y with the title of the award.");
                    await Context.Channel.SendMessageAsync("", false, builder_user.Build());

                    EmbedBuilder builder_database = new EmbedBuilder();
                    builder_database.WithColor(Color.Gold);
                    builder_database.WithThumbnailUrl("https://images.example/logo.png");
                    builder_database.WithAuthor("Database-Specific Commands");
                    builder_database.AddField("!update datejoined X mm/dd/yyyy", "Replace X with member name. Adjusts this field in the database. Must use correct date format.");
                    builder_database.AddField("!update datepromoted X mm/dd/yyyy", "Replace X with member name. Adjusts this field in the database. Must use correct date format.");
                    builder_database.AddField("!update datestepincrease X mm/dd/yyyy", "Replace X with member name. Adjusts this field in the database.Must use correct date format.");
                    builder_database.AddField("!update rank X Y", "Replace X with member name. Replace Y with a rank that matches the same spelling in the discord Roles area. MUST BE EXACT.");
                    builder_database.AddField("!update step X Y", "Replace X with member name. Replace Y with an integer 0=5.");
                    builder_database.AddField("!update nummissions X Y", "Replace X with member name. Replace Y with an integer.");
                    builder_database.AddField("!update numlead X Y", "Replace X with member name. Replace Y with an integer.");
                    builder_database.AddField("!update discorduserdiscr X Y#nnnn", "Replace X with member name. Replace Y with the user's discord name, and nnnn with the discord discriminator number. MUST BE EXACT.");
                    builder_database.AddField("!update spectrumhandle X Y", "Replace X with member name. Replace Y with the user's spectrum handle. MUST BE EXACT.");
                    builder_database.AddField("!update activity", "Checks for all inactive members and marks them as such.");
                    builder_database.AddField("!add X", "Replace X with the username. This adds the user to the database.");
                    await Context.Channel.SendMessageAsync("", false, builder_database.Build());

                    EmbedBuilder builder_info = new EmbedBuilder();
                    builder_info.WithColor(Color.Gold);
                    builder_info.WithThumbnailUrl("https://images.example/logo.png");
                    builder_info.WithAuthor("Informative Commands");
                    builder_info.AddField("!info search X", "Returns the discoord username, discriminator number, and ID number of person X.");
                    builder_info.AddField("!info user X", "Returns the discoord username, discriminator number, status, the account creation date, game currently playing, and ID number of person X.");
                    builder_info.AddField("!info channel X", "Returns the discord name, ID number, and creation date of channel X.");
                    // The search and user-report entries appear twice in this embed, so the
                    // rendered list shows each of them twice.
                    builder_info.AddField("!info search X", "Returns the discoord username, discriminator number, and ID number of person X.");
                    builder_info.AddField("!report long", "Returns a detailed report of EVERY SINGLE discord member.");
                    builder_info.AddField("!report short", "Returns a shortened report of EVERY SINGLE discord member.");
                    builder_info.AddField("!report promotable", "Returns a list of members that have met the minimum eligibility to promote.");
                    builder_info.AddField("!report user X", "Returns a detailed report of discord member X.");
                    builder_info.AddField("!report user X", "Returns a detailed report of discord member X.");
                    builder_info.AddField("!report positions X Y", "Returns a report of available positions according to manning. Replace X with the current goal (ex: 50). Replace Y with the ratio (ex: 4 is 4:1, 3 is 3:1)");
                    await Context.Channel.SendMessageAsync("", false, builder_info.Build());

                    //manager commands
                    EmbedBuilder builder_mentor = new EmbedBuilder();
                    builder_mentor.WithColor(Color.Gold);
                    builder_mentor.WithThumbnailUrl("https://images.example/logo.png");
                    builder_mentor.WithAuthor("Mentor Commands");
                    builder_mentor.AddField("!mentor assign X Y", "Assigns user X to mentor Y.");
                    builder_mentor.AddField("!mentor remove X", "Removes the mentor from user X.");
                    builder_mentor.AddField("!mentor update X", "Tells the database when user X was last spoken to.");
                    builder_mentor.AddField("!mentor status Y", "Lists all the people that mentor Y is responsible for.");
                    builder_mentor.AddField("!mentor status all", "Lists all mentors and the status of the people they are responsible for.");
                    builder_mentor.AddField("!mentor unassigned", "Lists any associates that do not have mentors.");
                    await Context.Channel.SendMessageAsync("", false, builder_mentor.Build());
                }
            }

            catch (Exception e)
            {
                // Only the exception text is recorded; the caller gets no message telling them the
                // help request failed.
                Feedback.Error(e.ToString());
            }
        }

        /// <summary>
        /// Uses the generator's default settings. Party codenames below are produced by the same
        /// generator with upper-case letters and an underscore separator, so the two outputs can
        /// differ in form.
        /// </summary>
        [Command("randomname")]
        public async Task randomname()
        {
            var generator = new Generator();
            string Name = generator.Generate();
            await ReplyAsync("Name: "+ Name);
        }

        /// <summary>
        /// Plain holder for one Awards row as read for display. All three fields are strings
        /// produced with ToString on the reader values, so the date keeps whatever text form the
        /// database returns.
        /// </summary>
        public class Awards{
            public string title;
            public string date;
            public string description;
        }



        //!interest
        [Group("interest"), Alias("interests")]
        public class Interests : ModuleBase
        {
            //interest roles that members may give themselves, as shown by !interest list
            private static readonly string[] interestRoles =
            {
                "Hauler", "Smuggler", "Trader", "Miner", "Salvager", "Medic", "Explorer",
                "DataRunner", "Security", "BountyHunter", "Pilot", "Crew", "Producer", "Supporter",
                "Leader", "Outlaw", "Lawful", "Pirate", "Casual", "Hardcore"
            };

            //basic command to add to the interest list
            [Command("add")]
            public async Task add(string interest)
            {
                // Upper-cases only the first character so that "hauler" matches "Hauler". The rest
                // is left untouched, so "datarunner" becomes "Datarunner" and fails the ordinal,
                // case-sensitive check, while "dataRunner" becomes "DataRunner" and passes. The
                // argument must contain at least one character, since index zero is read.
                char[] characters = interest.ToCharArray();
                characters[0] = char.ToUpper(characters[0]);
                string interestCorrected = new string(characters);
                // The fixed interestRoles list acts as the allow-list, so only these names can be
                // self-assigned. This keeps the command from granting arbitrary guild roles such
                // as rank roles.
                if (!interestRoles.Contains(interestCorrected, StringComparer.Ordinal))
                {
                    await ReplyAsync(interest + " is not an available interest. Use !interest list to see the interests.");
                    return;
                }
                // The role is granted to the command author, never to another member.
                var user = Context.User as SocketGuildUser;
                // Passing the allow-list does not guarantee that the guild actually has a role
                // with that exact name; the lookup returns null when it does not.
                var interestrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == interestCorrected);
                await user.AddRoleAsync(interestrole);
                // The confirmation echoes the text as typed, not the corrected capitalisation.
                await ReplyAsync(interest+" interest added!");
            }

            //basic command to remove an interest from the user
            [Command("remove")]
            public async Task remove(string interest)
            {
                // Uses the same normalisation and allow-list as add, so only listed interest roles
                // can be removed through this command.
                char[] characters = interest.ToCharArray();
                characters[0] = char.ToUpper(characters[0]);
                string interestCorrected = new string(characters);
                if (!interestRoles.Contains(interestCorrected, StringComparer.Ordinal))
                {
                    await ReplyAsync(interest + " is not an available interest. Use !interest list to see the interests.");
                    return;
                }
                var user = Context.User as SocketGuildUser;
                var interestrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == interestCorrected);
                // The removal is sent even if the user never had the role, and the reply still
                // reports it as removed.
                await user.RemoveRoleAsync(interestrole);
                await ReplyAsync(interest + " interest removed!");
            }


            //basic command to list the interests
            [Command("list")]
            public async Task list()
            {
                // The embed text is written out by hand rather than built from interestRoles.
                // Adding or renaming an interest therefore means editing both the array and this
                // description to keep them matching.
                EmbedBuilder embed = new EmbedBuilder();
                embed.WithColor(Color.LighterGrey);
                embed.WithThumbnailUrl("https://images.example/logo.png");
                embed.WithAuthor("Interests");
                // The final argument true marks the field as inline; all descriptions sit in one
                // field value, separated by newlines.
                embed.AddField("Use ''!interest add TITLE'' to add an interest.", "**--JOBS--**\n**Hauler** - Space Trucking. Legally!\n**Smuggler** - Space Trucking. Illegally!\n**Trader** - Spreadsheet master.\n**Miner** - Can't drink legally. Eats rocks instead.\n**Salvager** - Body looter.\n**Medic** - Field doctor.\n**Explorer** - Jumps in holes.\n**DataRunner** - Delivers info.\n**Security** - Strong arms.\n**BountyHunter** - Shadow stalkers.\n**Pilot** - Ship helmsmen.\n**Crew** - Ship gunners.\n**Producer** - Item builder.\n**Supporter** - Rearming, repairing, refueling.\n\n**--PLAY STYLE--**\n**Leader** - Ship Captains.\n**Outlaw** - Not a fan of the law.\n**Lawful** - Not a fan of the outlaw.\n**Pirate** - Steals stuff.\n**Casual** - Plays every so often.\n**Hardcore** - Plays non-stop.", true);
                await Context.Channel.SendMessageAsync("", false, embed.Build());
            }
        }





        //!party commands
        [Group("party")]
        public class Party : ModuleBase
        {
            /// <summary>
            /// Creates a party row under a fresh codename, credits the caller with one more party
            /// led, and posts the codename with a ready-to-copy volunteer command. numNeeded is
            /// stored as given, so zero or negative values are accepted.
            /// </summary>
            [Command("up")]
            public async Task PartyUp(int numNeeded)
            {
                try
                {
                    
                    // Only the author's Id is used from the cast, for the led-party counter; the
                    // party itself records the plain Username.
                    var user = Context.User as SocketGuildUser;

                    //generating random name
                    var generator = new Generator();
                    // Upper-case with "_" separators gives a single token with no spaces, so it
                    // fits the volunteer and status commands, which take one word as the codename.
                    generator.Casing = Casing.UpperCase;
                    generator.Separator = "_";
                    string Name = generator.Generate();

                    //PARTIES: {codename, leader, members, numNeeded}
                    using SqlConnection myCon = new SqlConnection(Settings.ConnectionString);

                    // Codename uniqueness is not checked here. A repeated codename would depend on
                    // the table's constraints, and later lookups by name would read only one
                    // value.
                    using (var cmd = new SqlCommand("INSERT INTO Parties (name, leader, numberNeeded, members)VALUES (@name, @leader, @numberNeeded, @members)", myCon))
                    {
                        cmd.Parameters.Add(new SqlParameter("@name", Name));
                        cmd.Parameters.Add(new SqlParameter("@leader", Context.User.Username));
                        cmd.Parameters.Add(new SqlParameter("@numberNeeded", numNeeded));
                        // Members starts as an empty string. Volunteer appends "Name; " entries to
                        // it, so the field builds up as a semicolon-separated list.
                        cmd.Parameters.Add(new SqlParameter("@members", ""));
                        // The same connection object is opened and closed around each statement;
                        // closing here is what allows the Open call in the next block.
                        myCon.Open();
                        cmd.ExecuteNonQuery();
                        myCon.Close();
                    }


                    // ISNULL turns a missing count into 0, so a member's first led party gives
                    // numlead 1 instead of leaving it NULL. If the caller has no DiscordMembers
                    // row, nothing is updated and the party still exists.
                    using (var cmd = new SqlCommand("UPDATE DiscordMembers SET numlead=ISNULL(numlead, 0) + 1 WHERE discordID=@discordID", myCon))
                    {
                        // Discord snowflake ids are ulong; the table is keyed by a signed 64-bit
                        // value, so the id is converted before binding.
                        cmd.Parameters.AddWithValue("@discordID", Convert.ToInt64(user.Id));
                        myCon.Open();
                        cmd.ExecuteNonQuery();
                        myCon.Close();
                    }



                    EmbedBuilder builder = new EmbedBuilder();
                    builder.WithColor(Color.Blue);
                    builder.WithAuthor("Party Members Needed!");
                    // The last line repeats the exact volunteer command with the codename, so
                    // others can copy it without retyping the generated name.
                    builder.WithDescription("Codename : ''" + Name + "''\nLeader : " + Context.User.Username + "\nVolunteers Needed : " + numNeeded+ "\n\nTo volunteer, copy-paste the below command:\n!party volunteer "+Name);

                    await ReplyAsync("", false, builder.Build());
                }
                catch (Exception e)
                {
                    // Failures in either SQL statement or the reply are only logged; if the insert
                    // succeeded and a later step failed, the party row remains.
                    Feedback.Error(e.ToString());
                }
            }

            /// <summary>
            /// Adds the caller to a party and decrements its needed count. It takes three steps in
            /// order: read numberNeeded, read members, then write both back. There is no duplicate
            /// check, so the same user volunteering twice is appended twice and lowers the count by
            /// two.
            /// </summary>
            [Command("volunteer")]
            public async Task Volunteer(string codename)
            {
                // numberNeeded becomes the post-join count; startnum keeps the count from before
                // this volunteer, and it decides which message is shown.
                int numberNeeded = 0;
                int startnum;
                string newMembers = null;

                //PARTIES: {codename, leader, members, numNeeded}
                using SqlConnection myCon = new SqlConnection(Settings.ConnectionString);

                // This read doubles as the existence check for the codename.
                using (SqlCommand myCommand = new SqlCommand("SELECT numberNeeded FROM Parties WHERE name=@name", myCon))
                {

                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                    myCommand.Parameters["@name"].Value = codename;
                    myCon.Open();
                    object found = myCommand.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches; the using declaration disposes
                    // the still-open connection on this early return.
                    if (found == null)
                    {
                        await ReplyAsync(codename + " is not a party codename.");
                        return;
                    }
                    // The unboxing cast requires the column to come back as a 32-bit int; a NULL
                    // numberNeeded arrives as DBNull and the cast throws, and no try block
                    // surrounds this method.
                    numberNeeded = (int)found;
                    startnum = numberNeeded;
                    myCon.Close();

                    // The connection was closed above, so it is reopened for this read of the
                    // current member list.
                    using (SqlCommand secondCommand = new SqlCommand("SELECT members FROM Parties WHERE name=@name", myCon))
                    {
                        secondCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                        secondCommand.Parameters["@name"].Value = codename;
                        myCon.Open();
                        // The cast accepts a null column value; concatenating null with a string
                        // treats it as empty, so the first volunteer still produces "Name; ".
                        newMembers = (string)secondCommand.ExecuteScalar();
                        myCon.Close();

                        // Example: members "Alpha; " and a volunteer Bravo give "Alpha; Bravo; ".
                        newMembers = newMembers + Context.User.Username + "; ";
                        // The count is allowed to go below zero; negative values mean more
                        // volunteers than were asked for.
                        numberNeeded -= 1;

                        //update mission chain db

                        using (var cmd = new SqlCommand("UPDATE Parties SET members=@members, numberNeeded=@numberNeeded WHERE name=@name", myCon))
                        {
                            // The whole member string and the new count are written back together,
                            // replacing what was read above.
                            cmd.Parameters.AddWithValue("@members", newMembers);
                            cmd.Parameters.AddWithValue("@numberNeeded", numberNeeded);
                            cmd.Parameters.AddWithValue("@name", codename);
                            myCon.Open();
                            cmd.ExecuteNonQuery();
                            myCon.Close();
                        }

                        // Chosen on the count before joining. With startnum 2 the reply reads "now
                        // has 1 open slot(s)"; with startnum 0 the count becomes -1 and the red
                        // branch applies.
                        if (startnum > 0)
                        {
                            EmbedBuilder builder = new EmbedBuilder();
                            builder.WithColor(Color.Teal);
                            builder.WithAuthor(Context.User.Username + " volunteered!");
                            builder.WithDescription("Codename : ''" + codename + "'' now has " + numberNeeded + " open slot(s).");

                            await ReplyAsync("", false, builder.Build());
                        }
                        else
                        {
                            // Red marks an over-full party, where this volunteer was not needed.
                            EmbedBuilder builder = new EmbedBuilder();
                            builder.WithColor(Color.Red);
                            builder.WithAuthor(Context.User.Username + " volunteered!");
                            // Negating turns the negative count into a positive surplus. For
                            // example, startnum -2 becomes -3 after joining and is shown as "3
                            // extra personnel".
                            builder.WithDescription("Codename : ''" + codename + "'' now has " + numberNeeded * -1 + " extra personnel.");

                            await ReplyAsync("", false, builder.Build());
                        }
                    }
                }
            }

            /// <summary>
            /// Reports leader, member list and remaining slots for one codename. It uses three
            /// separate scalar queries on the same connection, each opened and closed in turn.
            /// </summary>
            [Command("status")]
            public async Task partystatus(string codename)
            {
                int numberNeeded = 0;
                string members = "";
                string leader = "";


                //PARTIES: {codename, leader, members, numNeeded}
                using SqlConnection myCon = new SqlConnection(Settings.ConnectionString);

                // As in Volunteer, this first query is the existence check and ends the command
                // early for an unknown codename.
                using (SqlCommand myCommand = new SqlCommand("SELECT numberNeeded FROM Parties WHERE name=@name", myCon))
                {

                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                    myCommand.Parameters["@name"].Value = codename;
                    myCon.Open();
                    object found = myCommand.ExecuteScalar();
                    if (found == null)
                    {
                        await ReplyAsync(codename + " is not a party codename.");
                        return;
                    }
                    // A value that has dropped below zero is shown as negative open slots, unlike
                    // Volunteer, which turns it into an extra-personnel figure.
                    numberNeeded = (int)found;
                    myCon.Close();
                }

                // members may be the empty string for a party nobody has joined yet, and the
                // Volunteers line is then blank.
                using (SqlCommand myCommand = new SqlCommand("SELECT members FROM Parties WHERE name=@name", myCon))
                {
                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                    myCommand.Parameters["@name"].Value = codename;
                    myCon.Open();
                    members = (string)myCommand.ExecuteScalar();
                    myCon.Close();
                }

                // leader holds the Username stored when the party was created, not a mention or
                // id, so it does not follow later name changes.
                using (SqlCommand myCommand = new SqlCommand("SELECT leader FROM Parties WHERE name=@name", myCon))
                {

                    myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                    myCommand.Parameters["@name"].Value = codename;
                    myCon.Open();
                    leader = (string)myCommand.ExecuteScalar();
                    myCon.Close();
                }




                EmbedBuilder builder = new EmbedBuilder();
                builder.WithColor(Color.Blue);
                builder.WithAuthor("Party, codenamed : "+ codename);
                // members already ends with "; " after each name, so it is shown as stored, with
                // no further separators added.
                builder.WithDescription("Leader :" + leader + "\nVolunteers : " + members + "\nOpen Slots : " + numberNeeded);

                await ReplyAsync("", false, builder.Build());
            }

        }






        //!awards commands
        [Group("awards"),Alias("award")]
        public class Award : ModuleBase
        {
            /// <summary>
            /// Lists the caller's own awards. The user-argument overload below does the same for a
            /// named member; only the source of the user differs.
            /// </summary>
            [Command("myself")]
            public async Task ViewAwards()
            {
                try
                {
                    var duser = Context.User as SocketGuildUser;
                    // Awards are collected in full before any reply is sent, so the paging below
                    // can take slices of a complete list.
                    List<Awards> awardList = new List<Awards>();

                    using SqlConnection myCon = new SqlConnection(Settings.ConnectionString);

                    // Rows match the caller's id, converted to signed 64-bit as elsewhere; "award"
                    // holds the title and "date" holds the text written by AwardAdd.
                    using (SqlCommand myCommand = new SqlCommand("SELECT * FROM Awards WHERE discordID = @discordID", myCon))
                    {
                        myCommand.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                        myCon.Open();
                        // The reader is read to the end; closing the connection afterwards is what
                        // releases it.
                        SqlDataReader myReader = myCommand.ExecuteReader();
                        while (myReader.Read())
                        {
                            Awards newAward = new Awards();
                            newAward.title = myReader["award"].ToString();
                            newAward.date = myReader["date"].ToString();
                            newAward.description = myReader["description"].ToString();
                            awardList.Add(newAward);

                        }
                        myCon.Close();
                    }


                    // numberAwards counts down the awards not yet shown and sets the size of each
                    // page.
                    int numberAwards = awardList.Count;
                    // Sends one embed per block of up to ten awards. For example, 25 awards give
                    // pages of 10, 10 and 5, starting at 0, 10 and 20. With no awards the loop
                    // never runs and no reply is sent at all.
                    for (int it = 0; it < awardList.Count; it += 10)
                    {
                        // Both branches give the same start, so each page always starts at it, the
                        // loop's own offset.
                        int i = 0;
                        if (it + 10 > awardList.Count)
                        {
                            i = it;
                        }
                        else
                        {
                            i = it;
                        }


                        int numberprint = 0;
                        // Example with 20 awards: the first page takes 10 and leaves 10; on the
                        // second page 10 is not greater than 10, so the else branch takes the
                        // remaining 10 and the range ends exactly at the end of the list.
                        if (numberAwards > 10)
                        {
                            numberprint = 10;
                            numberAwards -= 10;
                        }
                        else
                        {
                            numberprint = numberAwards;
                        }


                        // GetRange(start, count) needs start + count to fit inside the list, which
                        // the countdown above keeps true for every page.
                        List<Awards> newawardList = awardList.GetRange(i,numberprint);
                        EmbedBuilder builder = new EmbedBuilder();
                        builder.WithColor(Color.LighterGrey);
                        builder.WithAuthor(duser.Username + "'s Awards");
                        builder.WithDescription("\n");
                        foreach (Awards award in newawardList)
                        {
                            builder.AddField(award.title + " " + award.date, award.description);
                        }
                        // Each page is a separate message, all sharing the same author line.
                        await ReplyAsync("", false, builder.Build());
                    }
                   
                }
                catch (Exception e)
                {
                    Feedback.Error(e.ToString());
                }



            }

            /// <summary>
            /// Same lookup and paging as the caller's version, but for a member given as a command
            /// argument. Discord.Net resolves the text argument to a SocketGuildUser before the
            /// method runs.
            /// </summary>
            [Command("user")]
            public async Task ViewAwards(SocketGuildUser duser)
            {
                try
                {
                   
                    List<Awards> awardList = new List<Awards>();

                    using SqlConnection myCon = new SqlConnection(Settings.ConnectionString);

                    using (SqlCommand myCommand = new SqlCommand("SELECT * FROM Awards WHERE discordID = @discordID", myCon))
                    {
                        // The id comes from the resolved argument, not from the author, so any
                        // member can view another member's awards.
                        myCommand.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                        myCon.Open();
                        SqlDataReader myReader = myCommand.ExecuteReader();
                        while (myReader.Read())
                        {
                            Awards newAward = new Awards();
                            newAward.title = myReader["award"].ToString();
                            newAward.date = myReader["date"].ToString();
                            newAward.description = myReader["description"].ToString();
                            awardList.Add(newAward);

                        }
                        myCon.Close();
                    }


                    // Paging works as in the caller's version: blocks of ten, a shorter last page,
                    // and no message when there are no awards.
                    int numberAwards = awardList.Count;
                   for(int it=0; it < awardList.Count; it += 10)
                    {
                        int i = 0;
                        if (it + 10 > awardList.Count)
                        {
                            i = it;
                        }
                        else
                        {
                            i = it;
                        }


                        int numberprint =0;
                        if (numberAwards > 10)
                        {
                            numberprint = 10;
                            numberAwards -= 10;
                        }
                        else
                        {
                            numberprint = numberAwards;
                        }
                        List<Awards> newawardList = awardList.GetRange(i, numberprint);
                        EmbedBuilder builder = new EmbedBuilder();
                        builder.WithColor(Color.LighterGrey);
                        builder.WithAuthor(duser.Username + "'s Awards");
                        builder.WithDescription("\n");
                        foreach (Awards award in newawardList)
                        {
                            builder.AddField(award.title + " " + award.date, award.description);
                        }
                        await ReplyAsync("", false, builder.Build());
                    }


                }
                catch (Exception e)
                {
                    Feedback.Error(e.ToString());
                }
            }


     
            //basic command to add an award for the user
            [Command("add")]
            public async Task AwardAdd(SocketGuildUser duser, string award, [Remainder] string description)
            {
                // Only Manager, Director, Partner and Human Resources may add awards; the roles
                // are resolved by exact name on each call.
                var managerrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var directorrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var partnerrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var humanresourcesrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                // Other users get a single refusal message and nothing is written.
                string notauthorized = "You do not have the permissions to use this command.";
                var user = Context.User as SocketGuildUser;
                try
                {
                    // A role missing from the guild comes back as null and matches no one, so that
                    // rank simply cannot pass the check.
                    if (user.Roles.Contains(managerrole) || user.Roles.Contains(directorrole) || user.Roles.Contains(partnerrole) || user.Roles.Contains(humanresourcesrole))
                        {

                            using SqlConnection myCon = new SqlConnection(Settings.ConnectionString);
                        // Each call inserts a new row, so giving the same title twice creates two
                        // award rows for the user.
                        using (var cmd = new SqlCommand("INSERT INTO Awards (discordID, award, date, description)VALUES (@discordID, @award, @date, @description)", myCon))
                        {

                            // The award belongs to the named member's id, while the permission
                            // check above applied to the author.
                            cmd.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            cmd.Parameters.AddWithValue("@award", award);
                            // The date is stored as text in the server's local time and culture
                            // format; the viewing commands print it back unchanged.
                            cmd.Parameters.AddWithValue("@date", DateTime.Now.ToString());
                            cmd.Parameters.AddWithValue("@description", description);
                            myCon.Open();
                            cmd.ExecuteNonQuery();
                            myCon.Close();
                        }
                        // The confirmation is sent only after the insert returned; any failure
                        // goes to Feedback.Error, and the author sees no reply.
                        await ReplyAsync("-----------\nAwarded\n-----------");
                    }
                    else
                    {
                        await ReplyAsync(notauthorized);
                    }
                }
                catch (Exception e)
                {
                    Feedback.Error(e.ToString());
                }
            }

            //basic command to remove an award from the user
            [Command("remove")]
            public async Task Awardremove(SocketGuildUser duser, string award)
            {
                // Uses the same role gate as AwardAdd; only those four roles may delete awards.
                var managerrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var directorrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var partnerrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var humanresourcesrole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                string notauthorized = "You do not have the permissions to use this command.";
                var user = Context.User as SocketGuildUser;
                try
                {
                    if (user.Roles.Contains(managerrole) || user.Roles.Contains(directorrole) || user.Roles.Contains(partnerrole) || user.Roles.Contains(humanresourcesrole))
                    {
                        using SqlConnection myCon = new SqlConnection(Settings.ConnectionString);
                        // Matching is on the exact title plus user id, so every row of that user
                        // with that title is deleted, including duplicates from repeated adds. The
                        // title is one word, as taken from the command text.
                        using (var cmd = new SqlCommand("DELETE FROM Awards WHERE award=@award AND discordID=@discordID", myCon))
                        {
                            
                            cmd.Parameters.AddWithValue("@award", award);
                            cmd.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            myCon.Open();
                            cmd.ExecuteNonQuery();
                            myCon.Close();
                        }

                        // "Removed" is sent even when no row matched, since the affected-row count
                        // from ExecuteNonQuery is not checked.
                        await ReplyAsync("-----------\nRemoved\n-----------");
                    }
                    else
                    {
                        await ReplyAsync(notauthorized);
                    }
                }
                catch (Exception e)
                {
                    Feedback.Error(e.ToString());
                }
            }
        }





    }
}
