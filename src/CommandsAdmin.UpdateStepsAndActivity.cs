/*
 * Provides the admin "update" commands that keep member records in the DiscordMembers table and
 * the guild's "Step I" to "Step V" roles in line with each other. The steps command reads every
 * ranked member, works out a step from 0 to 5 from the days since datepromoted, and writes the
 * step and swaps roles only for members whose stored step differs. The activity command finds
 * members whose lastTalked is over 30 days old, strips their step roles and resets step, active
 * and datepromoted to now, so a later steps run keeps them at step 0. The datejoined and
 * datepromoted commands overwrite one member's date, and datepromoted is the date that steps
 * counts from. Each command first checks the caller for a Manager, Director or Partner role (the
 * date setters also accept Human Resources) and reports exceptions through Feedback.Error.
 */
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace HumanResources
{
    public partial class CommandsAdmin : ModuleBase
    {
        [Group("update")]
        public partial class Update : ModuleBase
        {
            /// <summary>
            /// Maps days since datepromoted to a step: under 21 is step 0, 21 to under 49 is step
            /// 1, 49 to under 84 is step 2, 84 to under 126 is step 3, 126 to under 182 is step 4,
            /// and 182 or more is step 5. For example, a member promoted 60 days ago with stored
            /// step 1 falls in the step 2 band, so the row gets step 2 and the member gets Step II
            /// with the other four removed. The same member with stored step 2 matches no branch
            /// and is left alone, even if their roles have drifted.
            /// </summary>
            [Command("steps")]
            public async Task Steps()
            {
                var user = Context.User as SocketGuildUser;
                // Roles are looked up by exact name, and FirstOrDefault yields null when the guild
                // has no role with that name.
                var role = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                // These five roles are shared by every branch below, which adds at most one of
                // them and removes the rest.
                var step1role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step I");
                var step2role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step II");
                var step3role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step III");
                var step4role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step IV");
                var step5role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step V");
                try
                {
                    // Holding any one of the three roles is enough.
                    if (user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3))
                    {
                        // All rows are read into memory first so the reader and connection are
                        // finished before the loop reuses the same connection for per-member
                        // updates.
                        List<Member> memberlist = new List<Member>();
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        // Only members with a rank are loaded, so unranked members never get a
                        // step.
                        using (SqlCommand readcommand = new SqlCommand($"SELECT * FROM DiscordMembers WHERE rank IS NOT NULL", myConnection))
                        {
                            myConnection.Open();
                            SqlDataReader reader = readcommand.ExecuteReader();
                            // A row that fails to read or convert, such as a NULL step passed to
                            // Convert.ToInt32, is reported, and the members read before it still
                            // go through the loop.
                            try
                            {
                                while (reader.Read())
                                {
                                    Member member = new Member();
                                    member.discordID = Convert.ToInt64(reader["discordID"]);
                                    member.spectrumhandle = reader["spectrumHandle"].ToString();
                                    // A NULL date column becomes an empty string through ToString,
                                    // which is why the loop checks for "" before parsing.
                                    member.datejoined = reader["datejoined"].ToString();
                                    member.datepromoted = reader["datepromoted"].ToString();
                                    member.datestepincrease = reader["datestepincrease"].ToString();
                                    member.rank = reader["rank"].ToString();
                                    member.step = Convert.ToInt32(reader["step"]);
                                    member.nummissions = reader["nummissions"].ToString();
                                    member.numlead = reader["numlead"].ToString();
                                    member.ledger = reader["ledger"].ToString();
                                    member.discorduserdisr = reader["discordUserDiscr"].ToString();
                                    memberlist.Add(member);
                                }
                            }
                            catch (Exception ex)
                            {
                                Feedback.Error(ex.ToString());
                            }
                            // The connection is closed here because each update below opens it
                            // again, and opening an already open SqlConnection throws.
                            myConnection.Close();
                        }
                        await ReplyAsync("-----------\nTask Started\n-----------");
                        foreach (Member mem in memberlist)
                        {
                            // A member with a rank but no datepromoted has no days to count and is
                            // passed over.
                            if (mem.datepromoted == "")
                                continue;
                            // The day count comes from parsing the stored date string back with
                            // Convert.ToDateTime, so a value that does not parse throws and ends
                            // the whole run through the outer catch.
                            if ((DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays < 21 && mem.step != 0)
                            {
                                await ReplyAsync($"{mem.discorduserdisr}Needs to be Step 0");
                                // The ID is stored as a signed 64-bit value and converted back to
                                // the unsigned form the guild lookup expects.
                                var member = await Context.Guild.GetUserAsync(Convert.ToUInt64(mem.discordID));
                                // The row is updated before the roles are changed, so the stored
                                // step changes even when the role calls below fail.
                                using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET step = @step WHERE discordID = @discordID", myConnection))
                                {
                                    cmd.Parameters.AddWithValue("@step", 0);
                                    cmd.Parameters.AddWithValue("@discordID", mem.discordID);
                                    myConnection.Open();
                                    cmd.ExecuteNonQuery();
                                    myConnection.Close();
                                }
                                // Step 0 removes all five step roles, and the empty catch swallows
                                // any failure, such as a member who has left the guild, so the
                                // loop moves on to the next member.
                                try
                                {
                                    await member.RemoveRoleAsync(step1role);
                                    await member.RemoveRoleAsync(step2role);
                                    await member.RemoveRoleAsync(step3role);
                                    await member.RemoveRoleAsync(step4role);
                                    await member.RemoveRoleAsync(step5role);
                                }
                                catch { }
                            }
                            else if ((DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays >= 21 && (DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays < 49 && mem.step != 1)
                            {
                                // The step 1 band runs from day 21 up to but not including day 49.
                                await ReplyAsync($"{mem.discorduserdisr} promoted to be Step 1");
                                var member = await Context.Guild.GetUserAsync(Convert.ToUInt64(mem.discordID));
                                using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET step = @step WHERE discordID = @discordID", myConnection))
                                {
                                    cmd.Parameters.AddWithValue("@step", 1);
                                    cmd.Parameters.AddWithValue("@discordID", mem.discordID);
                                    myConnection.Open();
                                    cmd.ExecuteNonQuery();
                                    myConnection.Close();
                                }
                                try
                                {
                                    await member.AddRoleAsync(step1role);
                                    await member.RemoveRoleAsync(step2role);
                                    await member.RemoveRoleAsync(step3role);
                                    await member.RemoveRoleAsync(step4role);
                                    await member.RemoveRoleAsync(step5role);

                                }
                                catch { }
                            }
                            else if ((DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays >= 49 && (DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays < 84 && mem.step != 2)
                            {
                                // The step 2 band runs from day 49 up to but not including day 84.
                                await ReplyAsync($"{mem.discorduserdisr} promoted to be Step 2");
                                var member = await Context.Guild.GetUserAsync(Convert.ToUInt64(mem.discordID));
                                using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET step = @step WHERE discordID = @discordID", myConnection))
                                {
                                    cmd.Parameters.AddWithValue("@step", 2);
                                    cmd.Parameters.AddWithValue("@discordID", mem.discordID);
                                    myConnection.Open();
                                    cmd.ExecuteNonQuery();
                                    myConnection.Close();
                                }
                                try
                                {
                                    // Only Step II is added here, and the other four are removed.
                                    await member.RemoveRoleAsync(step1role);
                                    await member.AddRoleAsync(step2role);
                                    await member.RemoveRoleAsync(step3role);
                                    await member.RemoveRoleAsync(step4role);
                                    await member.RemoveRoleAsync(step5role);

                                }
                                catch { }
                            }
                            else if ((DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays >= 84 && (DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays < 126 && mem.step != 3)
                            {
                                // The step 3 band runs from day 84 up to but not including day
                                // 126.
                                await ReplyAsync($"{mem.discorduserdisr} promoted to be Step 3");
                                var member = await Context.Guild.GetUserAsync(Convert.ToUInt64(mem.discordID));
                                using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET step = @step WHERE discordID = @discordID", myConnection))
                                {
                                    cmd.Parameters.AddWithValue("@step", 3);
                                    cmd.Parameters.AddWithValue("@discordID", mem.discordID);
                                    myConnection.Open();
                                    cmd.ExecuteNonQuery();
                                    myConnection.Close();
                                }
                                try
                                {
                                    // Only Step III is added here, and the other four are removed.
                                    await member.RemoveRoleAsync(step1role);
                                    await member.RemoveRoleAsync(step2role);
                                    await member.AddRoleAsync(step3role);
                                    await member.RemoveRoleAsync(step4role);
                                    await member.RemoveRoleAsync(step5role);

                                }
                                catch { }
                            }
                            else if ((DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays >= 126 && (DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays < 182 && mem.step != 4)
                            {
                                // The step 4 band runs from day 126 up to but not including day
                                // 182.
                                await ReplyAsync($"{mem.discorduserdisr} promoted to be Step 4");
                                var member = await Context.Guild.GetUserAsync(Convert.ToUInt64(mem.discordID));
                                using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET step = @step WHERE discordID = @discordID", myConnection))
                                {
                                    cmd.Parameters.AddWithValue("@step", 4);
                                    cmd.Parameters.AddWithValue("@discordID", mem.discordID);
                                    myConnection.Open();
                                    cmd.ExecuteNonQuery();
                                    myConnection.Close();
                                }
                                try
                                {
                                    // Only Step IV is added here, and the other four are removed.
                                    await member.RemoveRoleAsync(step1role);
                                    await member.RemoveRoleAsync(step2role);
                                    await member.RemoveRoleAsync(step3role);
                                    await member.AddRoleAsync(step4role);
                                    await member.RemoveRoleAsync(step5role);

                                }
                                catch { }
                            }
                            else if ((DateTime.Now - Convert.ToDateTime(mem.datepromoted)).TotalDays >= 182 && mem.step != 5)
                            {
                                // Step 5 has no upper bound, so every member at 182 days or more
                                // ends here until datepromoted changes.
                                await ReplyAsync($"{mem.discorduserdisr} promoted to be Step 5");
                                var member = await Context.Guild.GetUserAsync(Convert.ToUInt64(mem.discordID));
                                using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET step = @step WHERE discordID = @discordID", myConnection))
                                {
                                    cmd.Parameters.AddWithValue("@step", 5);
                                    cmd.Parameters.AddWithValue("@discordID", mem.discordID);
                                    myConnection.Open();
                                    cmd.ExecuteNonQuery();
                                    myConnection.Close();
                                }
                                try
                                {
                                    // Only Step V is added here, and the other four are removed.
                                    await member.RemoveRoleAsync(step1role);
                                    await member.RemoveRoleAsync(step2role);
                                    await member.RemoveRoleAsync(step3role);
                                    await member.RemoveRoleAsync(step4role);
                                    await member.AddRoleAsync(step5role);

                                }
                                catch { }
                            }
                        }
                        // This message is reached only when the loop finishes without an uncaught
                        // exception.
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        // A caller with none of the three roles gets this reply and nothing is
                        // read or changed.
                        await ReplyAsync("You do not have the roles to use this command.");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the loop, such as an unparseable date or a database
                    // error, stops the run here without the completion message.
                    Feedback.Error(ex.ToString());
                }
            }

            /// <summary>
            /// Marks members inactive when more than 30 days have passed since lastTalked. For
            /// example, a gap of 30.5 days counts as inactive, while a gap of exactly 30 days does
            /// not. Inactive members lose all step roles, and their row gets step 0, active 0 and
            /// datepromoted set to now.
            /// </summary>
            [Command("activity")]
            public async Task Activity()
            {
                var user = Context.User as SocketGuildUser;
                var role = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var step1role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step I");
                var step2role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step II");
                var step3role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step III");
                var step4role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step IV");
                var step5role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Step V");
                // Unlike the other commands, this one sends no reply to a caller who lacks the
                // roles.
                if (user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3))
                {
                    // Only the ID, lastTalked and display text are read, because nothing else is
                    // needed to judge activity.
                    List<Member> memberlist = new List<Member>();
                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                    try
                    {
                        // Only members with a datepromoted are checked. lastTalked is not
                        // filtered; a member without one is passed over below.
                        using (SqlCommand readcommand = new SqlCommand($"SELECT * FROM DiscordMembers WHERE datepromoted IS NOT NULL", myConnection))
                        {
                            myConnection.Open();
                            SqlDataReader reader = readcommand.ExecuteReader();
                            while (reader.Read())
                            {
                                Member member = new Member();
                                member.discordID = Convert.ToInt64(reader["discordID"]);
                                // A NULL lastTalked becomes an empty string here, and the loop
                                // skips it.
                                member.lastChat = reader["lastTalked"].ToString();
                                member.discorduserdisr = reader["discordUserDiscr"].ToString();
                                memberlist.Add(member);
                            }
                            myConnection.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The connection is closed here as well, so that an error after Open does
                        // not leave it open and make the loop's Open throw.
                        Feedback.Error(ex.ToString());
                        myConnection.Close();
                    }
                    // A single try block surrounds the whole loop, so the first member that fails
                    // (missing user, role error) stops the checks for everyone after them. "Task
                    // Complete" is still posted afterwards.
                    try
                    {
                        foreach (Member mem in memberlist)
                        {
                            if (mem.lastChat == "")
                                continue;
                            // Convert.ToDateTime throws on text it cannot parse, and that
                            // exception ends the loop through the catch below.
                            DateTime mostrecent = Convert.ToDateTime(mem.lastChat);
                            if ((DateTime.Now - mostrecent).TotalDays > 30)
                            {
                                await ReplyAsync($"{mem.discorduserdisr} is inactive.");
                                var member = await Context.Guild.GetUserAsync(Convert.ToUInt64(mem.discordID));
                                // The roles are removed before the row is updated, so a failed
                                // removal leaves the row unchanged and stops the remaining
                                // members.
                                await member.RemoveRoleAsync(step1role);
                                await member.RemoveRoleAsync(step2role);
                                await member.RemoveRoleAsync(step3role);
                                await member.RemoveRoleAsync(step4role);
                                await member.RemoveRoleAsync(step5role);
                                // Resetting datepromoted to now means a later steps run finds
                                // under 21 days and a stored step of 0, so it leaves this member
                                // at step 0.
                                using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET step=@step, active=@active, datepromoted=@datepromoted WHERE discordID=@discordID", myConnection))
                                {
                                    int zero = 0;
                                    cmd.Parameters.Add(new SqlParameter("@step", zero));
                                    cmd.Parameters.Add(new SqlParameter("@active", zero));
                                    // The current time is sent as text formatted by
                                    // DateTime.ToString, so SQL Server has to convert it to the
                                    // column's type.
                                    cmd.Parameters.Add(new SqlParameter("@datepromoted", DateTime.Now.ToString()));
                                    cmd.Parameters.Add(new SqlParameter("@discordID", mem.discordID));
                                    myConnection.Open();
                                    cmd.ExecuteNonQuery();
                                    myConnection.Close();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Feedback.Error(ex.ToString());
                    }
                    // The completion message is posted even when the loop stopped early on an
                    // error.
                    await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                }
            }

            /// <summary>
            /// Sets one member's datejoined to the given date, with the user and date parsed from
            /// the command arguments. Human Resources is accepted here alongside the three roles
            /// used by steps and activity. The number of rows updated is ignored, so a user with no
            /// record still gets the completion reply.
            /// </summary>
            [Command("datejoined")]
            public async Task user_DateJoined(SocketGuildUser duser, DateTime date)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var roleless = "You do not have the permissions to use this command.";
                var user = Context.User as SocketGuildUser;
                try
                {
                    if (user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4))
                    {
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        using (SqlCommand newcmd = new SqlCommand("UPDATE DiscordMembers SET datejoined=@datejoined WHERE discordID=@discordID", myConnection))
                        {
                            newcmd.Parameters.AddWithValue("@datejoined", date);
                            // Convert.ToInt64 throws OverflowException for an ID above
                            // long.MaxValue, and that exception is reported by the catch below.
                            newcmd.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            myConnection.Open();
                            newcmd.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(roleless);
                    }
                }
                catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
            }
            /// <summary>
            /// Sets one member's datepromoted, which is the date the steps command counts from. For
            /// example, a date 100 days in the past puts the member in the step 3 band on the next
            /// steps run. Nothing here changes step or roles directly.
            /// </summary>
            [Command("datepromoted")]
            public async Task user_DatePromoted(SocketGuildUser duser, DateTime date)
            {
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var role2 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var role3 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var role4 = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var roleless = "You do not have the permissions to use this command.";
                var user = Context.User as SocketGuildUser;
                try
                {
                    // This uses the same four-role check as datejoined.
                    if (user.Roles.Contains(role) || user.Roles.Contains(role2) || user.Roles.Contains(role3) || user.Roles.Contains(role4))
                    {
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        using (SqlCommand newcmd = new SqlCommand("UPDATE DiscordMembers SET datepromoted=@datepromoted WHERE discordID=@discordID", myConnection))
                        {
                            // The date goes in as a typed parameter rather than the text form that
                            // activity writes.
                            newcmd.Parameters.AddWithValue("@datepromoted", date);
                            newcmd.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                            myConnection.Open();
                            newcmd.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        // The reply is sent whether or not a row matched the ID.
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(roleless);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only reported here, so the caller receives no reply when the
                    // update fails.
                    Feedback.Error(ex.ToString());
                }
            }
        }
    }
}
