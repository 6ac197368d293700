/*
 * Discord commands that manage mentor assignments stored in the DiscordMembers SQL table. Each
 * command first checks the caller's guild roles by exact role name, then opens its own
 * SqlConnection from Settings.ConnectionString. A mentee row points to its mentor through
 * assignedToId, which holds the mentor's Discord ID. remove clears that link, update stamps
 * checkedOn with the current time, and the status commands read checkedOn (or datejoined) back to
 * show how many days have passed. Exceptions are passed to Feedback.Error, so a failing command
 * logs and usually sends no reply.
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
        public partial class Mentor : ModuleBase
        {
            /// <summary>
            /// Clears the mentor link of the given member. Callers need Manager, Director, Partner
            /// or Human Resources; Senior Associate is not accepted here, unlike the other
            /// commands.
            /// </summary>
            [Command("remove")]
            public async Task remove(SocketGuildUser auser)
            {
                try
                {
                    // The cast yields null when the command is not run in a guild, so the next
                    // line throws and the outer catch logs it without replying.
                    SocketGuildUser user = Context.User as SocketGuildUser;

                    // FirstOrDefault gives null when no role has this exact name, and
                    // Contains(null) is false, so a missing role simply grants nothing.
                    var corpmanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                    var corpdirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                    var corppartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                    var corphumanresources = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

                    string error = "You do not have the permissions to use this command.";

                    if (user.Roles.Contains(corpmanager) || user.Roles.Contains(corpdirector) || user.Roles.Contains(corppartner) || user.Roles.Contains(corphumanresources))
                    {
                        using (SqlConnection myConnection = new SqlConnection(Settings.ConnectionString))
                        {
                            // The one @none parameter fills both assignedToId and AssignedToName
                            // with NULL. If no row matches discordID, nothing changes, yet the
                            // reply below is still sent because the affected-row count is ignored.
                            string oString = "UPDATE DiscordMembers SET assignedToId = @none, AssignedToName = @none WHERE discordID=@id";

                            using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                            {
                                oCmd.Parameters.Add(new SqlParameter("@none", DBNull.Value));
                                // The Discord ID is sent as a string, so discordID is matched
                                // against its decimal text form.
                                oCmd.Parameters.Add(new SqlParameter("@id", auser.Id.ToString()));

                                myConnection.Open();
                                oCmd.ExecuteNonQuery();
                                myConnection.Close();
                            }
                        }

                        // Sent only after ExecuteNonQuery returns; a database error jumps to the
                        // catch and no reply is sent.
                        await ReplyAsync("**" + auser.Username + "'s** mentor was removed. ");
                    }
                    else
                    {
                        await ReplyAsync(error);
                    }
                }
                catch (Exception e)
                {
                    // The user sees no message for any failure caught here, including a failed
                    // permission lookup.
                    Feedback.Error(e.ToString());
                }
            }

            /// <summary>
            /// Records that the given member was checked on now, which resets the day count shown
            /// by the status commands.
            /// </summary>
            [Command("update")]
            public async Task update(SocketGuildUser auser)
            {
                try
                {
                    SocketGuildUser user = Context.User as SocketGuildUser;

                    var corpsenior = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
                    var corpmanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                    var corpdirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                    var corppartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                    var corphumanresources = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

                    string error = "You do not have the permissions to use this command.";

                    if (user.Roles.Contains(corpsenior) || user.Roles.Contains(corpmanager) || user.Roles.Contains(corpdirector) || user.Roles.Contains(corppartner) || user.Roles.Contains(corphumanresources))
                    {
                        using (SqlConnection myConnection = new SqlConnection(Settings.ConnectionString))
                        {
                            string oString = "UPDATE DiscordMembers SET checkedOn = @today WHERE discordID=@id";

                            using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                            {
                                // The time is stored as local time formatted by the current
                                // culture. The status commands parse it back with
                                // Convert.ToDateTime, so both must run under the same culture for
                                // the value to read back correctly.
                                oCmd.Parameters.Add(new SqlParameter("@today", DateTime.Now.ToString()));
                                oCmd.Parameters.Add(new SqlParameter("@id", auser.Id.ToString()));

                                myConnection.Open();
                                oCmd.ExecuteNonQuery();
                                myConnection.Close();
                            }
                        }

                        // DateTime.Now is read again here, so the time shown can differ slightly
                        // from the stored one.
                        await ReplyAsync("**" + auser.Username + "** was last talked to on **" + DateTime.Now + "**");
                    }
                    else
                    {
                        await ReplyAsync(error);
                    }
                }
                catch (Exception e)
                {
                    Feedback.Error(e.ToString());
                }
            }
            
            /// <summary>
            /// For every Senior Associate row, sends one embed that lists that mentor's mentees and
            /// how long ago each was last checked.
            /// </summary>
            [Command("status all")]
            public async Task assigned()
            {
                try
                {
                    SocketGuildUser user = Context.User as SocketGuildUser;

                    var corpsenior = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
                    var corpmanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                    var corpdirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                    var corppartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                    var corphumanresources = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

                    string error = "You do not have the permissions to use this command.";

                    if (user.Roles.Contains(corpsenior) || user.Roles.Contains(corpmanager) || user.Roles.Contains(corpdirector) || user.Roles.Contains(corppartner) || user.Roles.Contains(corphumanresources))
                    {
                        List<Member> members = new List<Member>();

                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        // First pass: collects the Senior Associate rows whose discordID is then
                        // used as the mentor key in the second pass.
                        string oString = "SELECT * FROM DiscordMembers WHERE rank=@seniorass";

                        using (SqlCommand myCommand = new SqlCommand(oString, myConnection))
                        {
                            myCommand.Parameters.Add(new SqlParameter("@seniorass", "Senior Associate"));

                            myConnection.Open();

                            SqlDataReader myReader = myCommand.ExecuteReader();

                            // A read failure is logged and the loop goes on with whatever rows
                            // were already added.
                            try
                            {
                                while (myReader.Read())
                                {
                                    Member member = new Member();

                                    member.spectrumhandle = myReader["spectrumHandle"].ToString();
                                    member.discordID = Convert.ToInt64(myReader["discordID"]);
                                    member.discorduserdisr = myReader["discordUserDiscr"].ToString();

                                    members.Add(member);
                                }
                            }
                            catch (Exception e)
                            {
                                Feedback.Error(e.ToString());
                            }

                            // Closing the connection also ends the open reader. It must happen
                            // before the loop reopens the same connection, since Open on an
                            // already open connection throws.
                            myConnection.Close();

                            foreach (Member memb in members)
                            {
                                // A fresh list for each mentor keeps mentees from one embed out of
                                // the next.
                                List<Member> members2 = new List<Member>();

                                string oSt = "SELECT * FROM DiscordMembers WHERE assignedToId=@id";

                                using (SqlCommand myCom = new SqlCommand(oSt, myConnection))
                                {
                                    // Here the ID is passed as a long, while status passes the
                                    // same kind of ID as a string.
                                    myCom.Parameters.Add(new SqlParameter("@id", memb.discordID));

                                    myConnection.Open();

                                    SqlDataReader myRead = myCom.ExecuteReader();

                                    try
                                    {
                                        while (myRead.Read())
                                        {
                                            Member member = new Member();

                                            member.spectrumhandle = myRead["spectrumHandle"].ToString();
                                            member.assignedToName = myRead["assignedToName"].ToString();
                                            member.checkedOn = myRead["checkedOn"].ToString();
                                            member.datejoined = myRead["datejoined"].ToString();

                                            members2.Add(member);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Feedback.Error(e.ToString());
                                    }

                                    // Closed on each pass so the next mentor's query can Open the
                                    // connection again.
                                    myConnection.Close();
                                }

                                // One embed is built and sent per mentor, even when the mentor has
                                // no mentees and the embed holds only the description.
                                var builder = new EmbedBuilder();

                                builder.WithColor(Color.LighterGrey);
                                builder.WithThumbnailUrl("https://images.example/logo.png");
                                builder.WithAuthor(memb.spectrumhandle);
                                builder.WithDescription("Mentors the following:");

                                foreach (Member mem in members2)
                                {
                                    try
                                    {
                                        DateTime time;

                                        // A NULL checkedOn reads as an empty string because
                                        // DBNull.ToString returns "", so a mentee who was never
                                        // checked falls back to their join date.
                                        if (mem.checkedOn == "")
                                        {
                                            time = Convert.ToDateTime(mem.datejoined);
                                        }
                                        else
                                        {
                                            time = Convert.ToDateTime(mem.checkedOn);
                                        }

                                        DateTime now = DateTime.Now;

                                        // Thirty days or more is flagged red. For example, a check
                                        // 45.678 days ago shows a red circle, 12.3 days shows
                                        // blue, and exactly 30.0 days counts as red.
                                        if ((now - time).TotalDays >= 30)
                                        {
                                            // Math.Round to two places turns 45.678 days into
                                            // "45.68".
                                            builder.AddField(":red_circle: " + mem.spectrumhandle, "Last checked " + Math.Round((now - time).TotalDays, 2) + " days ago.", false);
                                        }
                                        else
                                        {
                                            builder.AddField(":large_blue_circle:" + mem.spectrumhandle, "Last checked " + Math.Round((now - time).TotalDays, 2) + " days ago.", false);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A date that fails to parse skips only this mentee, and
                                        // the rest of the embed is still built.
                                        Feedback.Error(e.ToString());
                                    }
                                }

                                await Context.Channel.SendMessageAsync("", false, builder.Build());
                            }
                        }

                        // Sent once, after every mentor's embed has been awaited.
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(error);
                    }

                }
                catch (Exception e)
                {
                    Feedback.Error(e.ToString());
                }
            }

            /// <summary>
            /// Lists Associate rows that have no mentor, one message per member.
            /// </summary>
            [Command("unassigned")]
            public async Task unassigned()
            {
                try
                {
                    SocketGuildUser user = Context.User as SocketGuildUser;

                    var corpsenior = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
                    var corpmanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                    var corpdirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                    var corppartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                    var corphumanresources = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

                    string error = "You do not have the permissions to use this command.";

                    if (user.Roles.Contains(corpsenior) || user.Roles.Contains(corpmanager) || user.Roles.Contains(corpdirector) || user.Roles.Contains(corppartner) || user.Roles.Contains(corphumanresources))
                    {
                        List<Member> members = new List<Member>();

                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        // IS NULL is needed because a comparison with NULL never matches in SQL.
                        // Rows cleared by remove have NULL here, so they appear in this list when
                        // their rank is Associate.
                        string oString = "SELECT * FROM DiscordMembers WHERE assignedToId IS NULL AND rank=@rank";

                        using (SqlCommand myCommand = new SqlCommand(oString, myConnection))
                        {
                            myCommand.Parameters.Add(new SqlParameter("@rank", "Associate"));

                            myConnection.Open();

                            // Only the fields used in the message are copied out; the reader ends
                            // when the connection closes below.
                            SqlDataReader myReader = myCommand.ExecuteReader();

                            try
                            {
                                while (myReader.Read())
                                {
                                    Member member = new Member();

                                    member.spectrumhandle = myReader["spectrumHandle"].ToString();
                                    member.discorduserdisr = myReader["discordUserDiscr"].ToString();
                                    member.checkedOn = myReader["checkedOn"].ToString();

                                    members.Add(member);
                                }
                            }
                            catch (Exception e)
                            {
                                Feedback.Error(e.ToString());
                            }

                            myConnection.Close();
                        }

                        // With no matching rows, only the completion message is sent.
                        foreach (Member mem in members)
                        {
                            try
                            {
                                // Each send has its own try, so one failed message does not stop
                                // the rest.
                                await ReplyAsync(":o: **" + mem.discorduserdisr + "** :: **" + mem.spectrumhandle + "** Unassigned ");
                            }
                            catch (Exception e)
                            {
                                Feedback.Error(e.ToString());
                            }

                        }

                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(error);
                    }

                }
                catch (Exception e)
                {
                    Feedback.Error(e.ToString());
                }
            }

            /// <summary>
            /// Shows every mentee assigned to the given mentor in a single embed, with days since
            /// the last check.
            /// </summary>
            [Command("status")]
            public async Task status(SocketGuildUser auser)
            {
                try
                {
                    SocketGuildUser user = Context.User as SocketGuildUser;

                    var corpsenior = user.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
                    var corpmanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                    var corpdirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                    var corppartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                    var corphumanresources = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

                    string error = "You do not have the permissions to use this command.";

                    if (user.Roles.Contains(corpsenior) || user.Roles.Contains(corpmanager) || user.Roles.Contains(corpdirector) || user.Roles.Contains(corppartner) || user.Roles.Contains(corphumanresources))
                    {
                        List<Member> members = new List<Member>();

                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        string oString = "SELECT * FROM DiscordMembers WHERE assignedToId = @mentor";

                        using (SqlCommand myCommand = new SqlCommand(oString, myConnection))
                        {
                            // Compared as text, matching the form that remove and update use for
                            // discordID.
                            myCommand.Parameters.Add(new SqlParameter("@mentor", auser.Id.ToString()));

                            myConnection.Open();

                            SqlDataReader myReader = myCommand.ExecuteReader();

                            try
                            {
                                while (myReader.Read())
                                {
                                    Member member = new Member();

                                    member.spectrumhandle = myReader["spectrumHandle"].ToString();
                                    member.assignedToName = myReader["assignedToName"].ToString();
                                    member.checkedOn = myReader["checkedOn"].ToString();
                                    member.datejoined = myReader["datejoined"].ToString();

                                    members.Add(member);
                                }
                            }
                            catch (Exception e)
                            {
                                Feedback.Error(e.ToString());
                            }

                            // Closes before the embed is built, so no database work remains during
                            // the Discord calls.
                            myConnection.Close();
                        }

                        var builder = new EmbedBuilder();

                        builder.WithColor(Color.LighterGrey);
                        builder.WithThumbnailUrl("https://images.example/logo.png");
                        // The author shown is the mentor's Discord username, whereas status all
                        // uses the stored spectrumHandle.
                        builder.WithAuthor(auser.Username);
                        builder.WithDescription("Mentors the following:");

                        foreach (Member mem in members)
                        {
                            try
                            {
                                DateTime time;

                                // Both checks route a mentee without a recorded check to the
                                // datejoined fallback.
                                if (mem.checkedOn == "" || mem.checkedOn == null)
                                {
                                    time = Convert.ToDateTime(mem.datejoined);
                                }
                                else
                                {
                                    time = Convert.ToDateTime(mem.checkedOn);
                                }

                                DateTime now = DateTime.Now;

                                // Same 30-day rule as status all: 29.99 days is blue, 30.0 or more
                                // is red.
                                if((now-time).TotalDays >= 30)
                                {
                                    builder.AddField(":red_circle: " + mem.spectrumhandle, "Last checked " + Math.Round((now - time).TotalDays, 2) + " days ago.", false);
                                }
                                else
                                {
                                    builder.AddField(":large_blue_circle:" + mem.spectrumhandle, "Last checked " + Math.Round((now - time).TotalDays, 2) + " days ago.", false);
                                }
                            }
                            catch (Exception e)
                            {
                                Feedback.Error(e.ToString());
                            }

                        }

                        // A single message holds all fields; if the mentor has none, the embed
                        // shows only the description.
                        await Context.Channel.SendMessageAsync("", false, builder.Build());
                    }
                    else
                    {
                        await ReplyAsync(error);
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including a missing caller or failed query, is logged and no
                    // reply is sent.
                    Feedback.Error(e.ToString());
                }
            }          
        }
    }
}
