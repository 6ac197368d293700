/*
 * Admin commands for a Discord bot. Each command looks up guild roles by exact name and checks
 * whether the caller holds one of them. If not, it replies with a warning; if so, it does the
 * work. "add" counts existing rows for the target in the DiscordMembers SQL table and inserts one
 * only when none exist. "say" logs and relays text to a chosen channel, "test" sends the caller a
 * DM, and "welcome" posts an onboarding embed and gives the target the Newbie role. Errors are
 * logged through Feedback.Error, except in "add", which posts them to the channel.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using HtmlAgilityPack;
using CodenameGenerator;
using System.Threading;

namespace HumanResources
{
    public partial class CommandsAdmin : ModuleBase
    {
        //Commands
        // Add people

        [Command("add")]
        public async Task addition(SocketGuildUser duser) // for manager and above, adds a person to the member list
        {
            // FirstOrDefault yields null when no role has exactly this name, so a missing or
            // renamed role simply never matches in the permission check below.
            var ManagerRole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
            var DirectorRole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
            var PartnerRole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
            var HumanResourcesRole = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
            
                var warn = "You do not have the permissions to use this command."; // warning message variable

                var user = Context.User as SocketGuildUser;

                // Holding any one of these four roles is enough to run the command.
                if (user.Roles.Contains(ManagerRole) || user.Roles.Contains(DirectorRole) || user.Roles.Contains(PartnerRole) || user.Roles.Contains(HumanResourcesRole))

                {

                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);

                    // The insert is prepared here but runs only after the duplicate count below,
                    // and both queries share one connection.
                    using (SqlCommand myCommand = new SqlCommand("INSERT INTO DiscordMembers (discordID, discordUserDiscr)" +
                        "VALUES (@discordID, @discordUserDiscr)", myConnection))
                    {
                        // The id is stored as a signed 64-bit value, and the count query converts
                        // it the same way so the two queries compare equal values.
                        myCommand.Parameters.Add(new SqlParameter("@discordID", Convert.ToInt64(duser.Id)));
                        // Stored as the display form "name#1234", built from username and
                        // discriminator.
                        myCommand.Parameters.Add(new SqlParameter("@discordUserDiscr", duser.Username + "#" + duser.Discriminator));



                    // The connection is opened only for the count and closed again, so it is not
                    // held open while the duplicate reply is sent; it is reopened for the insert.
                    myConnection.Open();
                        int recordCount = (int)new SqlCommand("SELECT COUNT(*) FROM DiscordMembers WHERE discordID=@id", myConnection)
                        {
                            Parameters = { new SqlParameter("@id", Convert.ToInt64(duser.Id)) }
                        }.ExecuteScalar();
                        myConnection.Close();


                        // Any existing row with this id, even one, stops the insert, so running
                        // the command twice for the same user adds one row.
                        if (recordCount > 0)
                        {
                            await ReplyAsync("This user has already been added!");
                            return;
                        }


                        // Insert failures, such as a constraint or connection error, are posted to
                        // the channel as the full exception text rather than logged.
                        try
                        {
                            myConnection.Open();
                            myCommand.ExecuteNonQuery();
                            await ReplyAsync("Added:  " + duser.Mention + "!");
                            // This Close is skipped if ExecuteNonQuery or the reply throws; the
                            // connection is then disposed when the command ends.
                            myConnection.Close();
                        }
                        catch (Exception ex)
                        {
                            await ReplyAsync(ex.ToString());
                        }
                    }
                }

                else
                {

                    // Callers without a qualifying role reach this branch and get the shared
                    // warning text.
                    await ReplyAsync(warn); // if you don't
                }
            }


        /// <summary>
        /// The channel is parsed from the first argument, and Remainder takes the rest of the
        /// message, spaces included, as the text to send.
        /// </summary>
        [Command("say")]
        public async Task Say(SocketTextChannel chan, [Remainder] String echo)
        {

            var user = Context.User as SocketGuildUser;

            var role = user.Guild.Roles.FirstOrDefault(x => x.Name == "Associate");
            var role2 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
            var role3 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
            var role4 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
            var role5 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");

            var warn = "You do not have the permissions to use this command."; // warning message variable
            var role6 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

            try
            {
                // Manager, Director, Partner or Human Resources may use this; the Associate
                // lookups above play no part in the check.
                if (user.Roles.Contains(role3) || user.Roles.Contains(role4) || user.Roles.Contains(role5) || user.Roles.Contains(role6))
                {
                    // The caller and the text are logged before sending, so the log entry exists
                    // even if the send then fails.
                    Feedback.Process($"{Context.User} used !say to state: {echo}");
                    await chan.SendMessageAsync(echo); // send the text to the chosen channel
                }

                else
                {

                    await ReplyAsync(warn); // if you don't

                }
            }
            catch (Exception ex)
            {
            // Exceptions are only logged, so the caller sees no reply when the send fails.
            Feedback.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Applies the same role check as "say" and, when it passes, DMs the caller.
        /// </summary>
        [Command("test")]
        public async Task Test()
        {
            var user = Context.User as SocketGuildUser;
            var role = user.Guild.Roles.FirstOrDefault(x => x.Name == "Associate");
            var role2 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
            var role3 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
            var role4 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
            var role5 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");

            var warn = "You do not have the permissions to use this command."; // warning message variable
            var role6 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

            try
            {
                if (user.Roles.Contains(role3) || user.Roles.Contains(role4) || user.Roles.Contains(role5) || user.Roles.Contains(role6))
                {
                    // The message goes to the caller's DMs, not to the channel where the command
                    // was typed.
                    await user.SendMessageAsync("Test"); // send "Test" as a DM to the user

                }

                else
                {

                    await ReplyAsync(warn); // if you don't

                }
            }
            catch (Exception ex)
            {
                Feedback.Error(ex.ToString());
            }
        }


        [Command("welcome")]
        public async Task welcome([Remainder] SocketGuildUser duser = null)
        {
            var user = Context.User as SocketGuildUser;
            var role = user.Guild.Roles.FirstOrDefault(x => x.Name == "Associate");
            var role2 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
            var role3 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
            var role4 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
            var role5 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");

            var warn = "You do not have the permissions to use this command."; // warning message variable

            try
            {
                // Unlike the other commands, this check does not include Human Resources; only
                // Manager, Director or Partner pass.
                if (user.Roles.Contains(role3) || user.Roles.Contains(role4) || user.Roles.Contains(role5))
                {
                    var embed = new EmbedBuilder();
                    embed.WithColor(Color.LighterGrey); // colour of rectangle lhs
                    embed.WithThumbnailUrl("https://images.example/logo.png");
                    embed.WithAuthor($"Welcome to Stonefield!", null, null);
                    embed.WithDescription(
                        $"Before you enter and meet everybody, let's setup your account in an easy 3-step solution.");
                    embed.AddField("STEP 1 : Membership Status",
                        $"Essentially, what are you doing on our server? The following responses apply:",
                        false);
                    // The field names are commands the newcomer is asked to type; passing false
                    // keeps each field on its own line instead of side by side.
                    embed.AddField("!joiningOrg",
                        $"For use if you are interested in joining Stonefield.", false);
                    embed.AddField("!contractor",
                        $"For use in one of two cases; you have not made up your mind, or you wish to affiliate.", false);
                    embed.AddField("!friendly",
                        $"For use if you are visiting from another friendly organization.", false);

                    // The target's mention is the message text, so they are pinged, and the embed
                    // is attached to that same message.
                    await Context.Channel.SendMessageAsync(duser.Mention, false, embed.Build());

                    var role6 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Newbie");

                    // The role is added only after the welcome message is sent; if sending throws,
                    // control jumps to the catch and no role is given.
                    await (duser).AddRoleAsync(role6);

                }
                else
                {


                    await ReplyAsync(warn); // if you don't

                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in the send or the role change, is logged without
                // telling the caller.
                Feedback.Error(ex.ToString());
            }
        }
    }
}   
