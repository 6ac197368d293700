/*
 * Discord command handlers that let staff overwrite single fields of a member's row in the
 * DiscordMembers table, purge old chat-frequency log rows, and record which member mentors
 * another. Every handler follows the same path. It looks up four roles by exact name on the
 * current guild, checks whether the calling user holds any of them, then opens a new SqlConnection
 * from Settings.ConnectionString, runs one parameterized statement, and replies in the channel.
 * The commands share no state beyond the connection string, so they can be called in any order.
 * Failures inside the try blocks go to Feedback.Error as text and send no completion reply.
 */
using Discord;
using Discord.Commands;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DiscordBot.Services;
using CodenameGenerator.Lib;

namespace HumanResources
{
    public partial class CommandsAdmin : ModuleBase
    {

        public partial class Update : ModuleBase
        {

            /// <summary>
            /// Discord.Commands parses the mention or ID into a guild user and the text into a
            /// DateTime before this runs. If either argument fails to parse, the method is never
            /// invoked.
            /// </summary>
            [Command("datestepincrease")]
            public async Task user_DateStepIncrease(Discord.WebSocket.SocketGuildUser duser, DateTime date)
            {
                // FirstOrDefault returns null when the guild has no role with this exact,
                // case-sensitive name. A null role then never matches in the Contains checks
                // below, so a missing role simply grants nothing.
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                // The cast gives null when the invoking user is not a guild member. The first
                // user.Roles access then throws inside the try block, and the catch below logs it.
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    // Holding any one of the four roles is enough to pass. The check reads the
                    // caller's roles, not those of the member being edited, so staff can change
                    // their own row too.
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        // A new connection is opened for each invocation and disposed at the end
                        // of the using block. Nothing is pooled or kept between commands in this
                        // code.
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET datestepincrease=@datestepincrease WHERE discordID=@discordID", connection))
                        {
                            // AddWithValue infers the SQL parameter type from the CLR value, so
                            // the column receives a date-time value rather than text.
                            command.Parameters.AddWithValue("@datestepincrease", date);
                            // Discord IDs are unsigned 64-bit values, and the parameter is sent as
                            // a signed Int64. An ID above Int64.MaxValue would throw
                            // OverflowException here, which ends up in the catch block.
                            command.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            connection.Open();
                            // The affected-row count is not checked. A member with no
                            // DiscordMembers row leaves the table unchanged, yet still gets the
                            // completion reply below.
                            command.ExecuteNonQuery();
                            // Close runs only when the update succeeds. If ExecuteNonQuery throws,
                            // the enclosing using still disposes the connection and the command.
                            connection.Close();
                        }
                        // The reply is sent only after the using block has finished, so it means
                        // the statement ran without throwing.
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex)
                {
                    // The full exception text, including the stack trace, is logged. Nothing is
                    // sent to the channel, so the caller sees no response on failure.
                    Feedback.Error(ex.ToString());
                }
            }

            /// <summary>
            /// The rank argument is a single word unless quoted, following Discord.Commands
            /// argument parsing. It is stored exactly as typed, with no check against a list of
            /// known ranks.
            /// </summary>
            [Command("rank")]
            public async Task Rank(Discord.WebSocket.SocketGuildUser duser, string rank)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET rank=@rank WHERE discordID=@discordID", connection))
                        {
                            // The string goes in unchanged as an NVarChar parameter, so its case
                            // and spacing are kept in the column.
                            command.Parameters.AddWithValue("@rank", rank);
                            command.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
            }

            /// <summary>
            /// The integer is parsed by Discord.Commands. Non-numeric input stops the command
            /// before this body runs, but negative numbers and zero are accepted.
            /// </summary>
            [Command("step")]
            public async Task step(Discord.WebSocket.SocketGuildUser duser, int step)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET step=@step WHERE discordID=@discordID", connection))
                        {
                            // The value replaces the stored step outright. It is not added to the
                            // current value, so this command sets an absolute number.
                            command.Parameters.AddWithValue("@step", step);
                            command.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
            }

            /// <summary>
            /// This sets the stored mission count to the given integer rather than adding to it.
            /// Any value, including negative ones, is written as given.
            /// </summary>
            [Command("nummissions")]
            public async Task nummissions(Discord.WebSocket.SocketGuildUser duser, int nummissions)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET nummissions=@nummissions WHERE discordID=@discordID", connection))
                        {
                            // The method parameter has the same name as the method. Inside the
                            // body the name refers to the int argument.
                            command.Parameters.AddWithValue("@nummissions", nummissions);
                            command.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
            }

            /// <summary>
            /// Like nummissions, this writes an absolute count into numlead, replacing whatever was
            /// stored before.
            /// </summary>
            [Command("numlead")]
            public async Task numlead(Discord.WebSocket.SocketGuildUser duser, int numlead)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET numlead=@numlead WHERE discordID=@discordID", connection))
                        {
                            command.Parameters.AddWithValue("@numlead", numlead);
                            command.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
            }

            /// <summary>
            /// The discriminator is taken as free text and written into discordUserDiscr. It is not
            /// read from the Discord user object, so it can differ from the member's actual
            /// discriminator.
            /// </summary>
            [Command("discorduserdiscr")]
            public async Task DiscordUserDiscr(Discord.WebSocket.SocketGuildUser duser, string discordUserDiscr)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET discordUserDiscr=@discordUserDiscr WHERE discordID=@discordID", connection))
                        {
                            // The value is stored as a string, which keeps any leading zeros in a
                            // discriminator such as 0042.
                            command.Parameters.AddWithValue("@discordUserDiscr", discordUserDiscr);
                            command.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
            }

            /// <summary>
            /// The handle is stored as given, with no lookup or format check against the external
            /// service.
            /// </summary>
            [Command("spectrumhandle")]
            public async Task Handle(Discord.WebSocket.SocketGuildUser duser, string spectrumHandle)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET spectrumHandle=@spectrumHandle WHERE discordID=@discordID", connection))
                        {
                            // A handle with spaces must be quoted when the command is typed,
                            // otherwise only the first word reaches this parameter.
                            command.Parameters.AddWithValue("@spectrumHandle", spectrumHandle);
                            command.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
            }
            
            /// <summary>
            /// Takes no arguments and removes chatFreqLog rows older than a fixed 30-day window.
            /// The cutoff is measured from the bot host's clock.
            /// </summary>
            [Command("chatfreqlog")]
            public async Task ChatFreqLog()
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var errormessage = "You do not have the permissions to use this command.";
                var user = Context.User as Discord.WebSocket.SocketGuildUser;
                try
                {
                    if ((user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4)))
                    {
                        // Local server time is used, not UTC, so the stored time column is assumed
                        // to use the same clock. If run at noon, rows stamped at or before noon
                        // thirty days earlier are deleted.
                        var dateflag = System.DateTime.Now;
                        dateflag = dateflag.AddDays(-30);
                        using (SqlConnection myConnection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand myCommand = new SqlCommand("DELETE FROM chatFreqLog WHERE time <=@whileago", myConnection))
                        {
                            // The parameter is built with its value directly, which gives it a
                            // date-time type for the comparison. The <= comparison means a row
                            // exactly at the cutoff is also removed.
                            myCommand.Parameters.Add(new SqlParameter("@whileago", dateflag));
                            myConnection.Open();
                            // This message is sent only after the connection opens. A connection
                            // failure therefore produces no message, while a failure during the
                            // delete leaves only this message with no completion reply.
                            await ReplyAsync("-----------\nTask Begun\n-----------");
                            // The number of deleted rows is not read, so the caller gets the same
                            // reply whether zero or many rows were removed.
                            myCommand.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else { await ReplyAsync(errormessage); }
                }
                catch (Exception ex) { Feedback.Error(ex.ToString()); }
            }

        }

        [Group("mentor")]
        public partial class Mentor : ModuleBase
        {

            /// <summary>
            /// Invoked as mentor assign inside the Mentor group. The first user is the member being
            /// assigned and the second is the mentor.
            /// </summary>
            [Command("assign")]
            public async Task assign(Discord.WebSocket.SocketGuildUser auser, Discord.WebSocket.SocketGuildUser luser)
            {
                try
                {
                    // Here the cast and the role lookups are inside the try block. A non-guild
                    // caller or a missing guild is logged instead of escaping the handler.
                    var user = Context.User as Discord.WebSocket.SocketGuildUser;
                    var role = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                    var role2 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                    var role3 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                    // Three roles are read from the caller's guild and this one from the command
                    // context. Both refer to the guild where the command was typed.
                    var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                    var errormessage = "You do not have the permissions to use this command.";
                    if (user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4))
                    {
                        using (SqlConnection connection = new SqlConnection(Settings.ConnectionString))
                        using (SqlCommand command = new SqlCommand("UPDATE DiscordMembers SET assignedToId = @luserId, assignedToName = @luserNick WHERE discordID=@discordID", connection))
                        {
                            // The mentor's ID is stored as Int64, following the same conversion
                            // the update commands use for discordID.
                            command.Parameters.Add(new SqlParameter("@luserId", Convert.ToInt64(luser.Id)));
                            // The stored name is the username and discriminator joined by '#', for
                            // example name#1234. It is taken from the mentor at the time of
                            // assignment and is not refreshed if they rename later.
                            command.Parameters.Add(new SqlParameter("@luserNick", luser.Username + "#" + luser.Discriminator));
                            // The assigned member's ID is sent as a decimal, which can hold any
                            // unsigned 64-bit value without overflow. The database then compares
                            // it with discordID.
                            command.Parameters.Add(new SqlParameter("@discordID", Convert.ToDecimal(auser.Id)));
                            connection.Open();
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        // The reply uses plain usernames in bold rather than mentions, so neither
                        // member is pinged. As with the other commands, it is sent even if no row
                        // matched.
                        await ReplyAsync("**" + auser.Username + "** assigned to mentor: **" + luser.Username + "**");
                    }
                    else { await ReplyAsync(errormessage); }

                }
                catch (Exception ex) { Feedback.Error(ex.ToString()); }
            }
        }
    }
}
