/*
 * Three report subcommands (long, short, promotable) run only for callers who hold the guild role
 * named Manager, Director or Partner. Each one loads every DiscordMembers row that has a non-null
 * datepromoted into a list of Member objects and closes the connection, then loops over the list
 * and replies in the channel for each member. The days since the promotion date are compared with
 * rank thresholds: 49 days for Associate and 84 for Senior Associate. An error on one member is
 * logged through Feedback.Error and the loop moves on to the next. The long report also runs a
 * chat-count query per member on the same connection and replies with one embed each.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using System.Linq;

namespace HumanResources
{
    public partial class CommandsAdmin : ModuleBase
    {
        [Group("report")]
        public partial class Report : ModuleBase
        {
            /// <summary>
            /// Generates a full report of the department.
            /// </summary>
            [Command("long")]
            public async Task Full() {
                // The caller is treated as a guild member so that both its own roles and the
                // guild's role list can be read; the roles are found by exact, case-sensitive
                // name.
                var user = Context.User as SocketGuildUser;
                var rolemanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var roledirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var rolepartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                // Holding any one of the three roles is enough; a caller with none of them gets no
                // reply at all, because there is no else branch.
                if (user.Roles.Contains(rolemanager) || user.Roles.Contains(roledirector) || user.Roles.Contains(rolepartner))
                {
                    // Generate report for the entire department
                    List<Member> ListMembers = new List<Member>();
                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                    // Only rows with a promotion date are selected, so every Member built below
                    // has a datepromoted value to parse later.
                    using (SqlCommand myCommandSelect = new SqlCommand("SELECT * FROM DiscordMembers WHERE datepromoted IS NOT NULL", myConnection))
                    {
                        myConnection.Open();
                        SqlDataReader myReaderSelect = myCommandSelect.ExecuteReader();
                        // An exception while reading a row is logged and ends the read loop;
                        // members added before it stay in the list and are still reported.
                        try
                        {
                            while (myReaderSelect.Read())
                            {
                                var newMember = new Member();
                                // Every column is copied, mostly as strings, because the embed
                                // below only shows them as text; step stays numeric because it
                                // picks the step threshold.
                                newMember.discordID = Convert.ToInt64(myReaderSelect["discordID"]);
                                newMember.spectrumhandle = myReaderSelect["spectrumHandle"].ToString();
                                newMember.datejoined = myReaderSelect["datejoined"].ToString();
                                newMember.datepromoted = myReaderSelect["datepromoted"].ToString();
                                newMember.datestepincrease = myReaderSelect["datestepincrease"].ToString();
                                newMember.rank = myReaderSelect["rank"].ToString();
                                newMember.step = Convert.ToInt32(myReaderSelect["step"]);
                                newMember.nummissions = myReaderSelect["nummissions"].ToString();
                                newMember.numlead = myReaderSelect["numlead"].ToString();
                                newMember.ledger = myReaderSelect["ledger"].ToString();
                                newMember.discorduserdisr = myReaderSelect["discordUserDiscr"].ToString();
                                ListMembers.Add(newMember); // Add the new Member to the list
                            }
                        }
                        catch (Exception ex)
                        {
                            Feedback.Error(ex.ToString());
                        }
                        // The connection is closed before the per-member loop; the chat-count
                        // query below reopens it for each member and closes it again.
                        myConnection.Close();
                    }

                    foreach (Member memberr in ListMembers)
                    {
                        try
                        {
                            // The stored promotion date text is parsed with the current culture; a
                            // parse failure goes to the catch below and skips only this member.
                            DateTime PromoDate = Convert.ToDateTime(memberr.datepromoted);
                            DateTime RightDate = DateTime.Now;
                            int chatfrequency = 0;
                            // Counts chatFreqLog rows for this member whose time falls in the 30
                            // days up to the database server's current time, which is a different
                            // clock from RightDate.
                            using (SqlCommand myCommandSelect = new SqlCommand("SELECT COUNT(*) FROM chatFreqLog WHERE discordID=@discordID AND time >= DATEADD(day, -30, getdate()) AND time <= getdate()", myConnection))
                            {
                                myCommandSelect.Parameters.AddWithValue("@discordID", memberr.discordID);
                                // The connection was closed after the member list was read and
                                // after each earlier count, so it has to be reopened here.
                                if (myConnection.State == System.Data.ConnectionState.Closed)
                                {
                                    myConnection.Open();
                                }
                                chatfrequency = Convert.ToInt32(myCommandSelect.ExecuteScalar());
                                myConnection.Close();
                            }
                            // Integer division gives a whole-number daily average: 45 rows gives
                            // 1, and 29 rows gives 0.
                            var chatfreqmonth = chatfrequency / 30 ;
                            int daystopromo;
                            int daystostep;
                            // Associates become promotable 49 days after their promotion date; the
                            // branch ends with continue, so no other rank branch runs for them.
                            if (memberr.rank == "Associate")
                            {
                                // Convert.ToInt32 rounds the elapsed days to the nearest whole
                                // number: 30.6 days elapsed rounds to 31, so 49 - 31 = 18 days
                                // remain. Past the threshold the value goes negative.
                                daystopromo = 49 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                // Step thresholds are counted from the promotion date, not from
                                // datestepincrease: 21, 49, 84, 126 and 182 days for steps 0 to 4.
                                if (memberr.step == 0) {
                                    daystostep = 21 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                } else if (memberr.step == 1)
                                {
                                    daystostep = 49 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                } else if (memberr.step == 2)
                                {
                                    daystostep = 84 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 3)
                                {
                                    daystostep = 126 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 4)
                                {
                                    daystostep = 182 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else
                                {
                                    // A step outside 0–4 shows the fixed value 999 instead of a
                                    // countdown.
                                    daystostep = 999;
                                }
                                var builder = new EmbedBuilder();
                                // Grey means days remain; at zero or below the embed turns green.
                                // For example, exactly 49 days elapsed gives 0, which is green.
                                if (daystopromo >= 1)
                                {
                                    builder.WithColor(Color.LighterGrey);
                                }
                                else {
                                    builder.WithColor(Color.Green);
                                }
                                builder.WithAuthor("Discord Name : " + memberr.discorduserdisr);
                                builder.WithDescription("spectrumHandle: " + memberr.spectrumhandle + "\ndiscordID: " + memberr.discordID + "\nrank: " + memberr.rank + "\nstep: " + memberr.step + "\nledger:  UEC" + memberr.ledger + "\nnummissions: " + memberr.nummissions + "\nnumlead: " + memberr.numlead + "\ndatepromoted: " + memberr.datepromoted + "\ndatestepincrease: " + memberr.datestepincrease + "\ndatejoined: " + memberr.datejoined + "\nDays Until Promotion : " + daystopromo + "\nDays Until Step Increase : " + daystostep + "\nChat Frequency : " + chatfreqmonth);
                                // One embed message is sent per member, so a large department
                                // produces many replies in the channel.
                                await ReplyAsync("", false, builder.Build());
                                continue;
                            }
                            else if (memberr.rank == "Senior Associate")
                            {
                                // Senior Associates use 84 days to promotion and the same step
                                // thresholds as Associates.
                                daystopromo = 84 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                if (memberr.step == 0)
                                {
                                    daystostep = 21 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 1)
                                {
                                    daystostep = 49 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 2)
                                {
                                    daystostep = 84 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 3)
                                {
                                    daystostep = 126 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 4)
                                {
                                    daystostep = 182 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else
                                {
                                    daystostep = 999;
                                }
                                var builder = new EmbedBuilder();
                                if (daystopromo >= 1)
                                {
                                    builder.WithColor(Color.LighterGrey);
                                }
                                else
                                {
                                    builder.WithColor(Color.Green);
                                }
                                builder.WithAuthor("Discord Name : " + memberr.discorduserdisr);
                                builder.WithDescription("spectrumHandle: " + memberr.spectrumhandle + "\ndiscordID: " + memberr.discordID + "\nrank: " + memberr.rank + "\nstep: " + memberr.step + "\nledger:  UEC" + memberr.ledger + "\nnummissions: " + memberr.nummissions + "\nnumlead: " + memberr.numlead + "\ndatepromoted: " + memberr.datepromoted + "\ndatestepincrease: " + memberr.datestepincrease + "\ndatejoined: " + memberr.datejoined + "\nDays Until Promotion : " + daystopromo + "\nDays Until Step Increase : " + daystostep + "\nChat Frequency : " + chatfreqmonth);
                                await ReplyAsync("", false, builder.Build());
                                continue;
                            }
                            else
                            {
                                // Any other rank, including an empty rank string, falls here and
                                // is given the same 84-day promotion countdown.
                                daystopromo = 84 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                int daystostep2;
                                if (memberr.step == 0)
                                {
                                    daystostep2 = 21 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 1)
                                {
                                    daystostep2 = 49 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 2)
                                {
                                    daystostep2 = 84 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 3)
                                {
                                    daystostep2 = 126 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else if (memberr.step == 4)
                                {
                                    daystostep2 = 182 - Convert.ToInt32((RightDate - PromoDate).TotalDays);
                                }
                                else
                                {
                                    daystostep2 = 999;
                                }
                                var builder = new EmbedBuilder();
                                // This embed is always gold, whatever daystopromo works out to.
                                builder.WithColor(Color.Gold);
                                builder.WithAuthor("Discord Name : " + memberr.discorduserdisr);
                                builder.WithDescription("spectrumHandle: " + memberr.spectrumhandle + "\ndiscordID: " + memberr.discordID + "\nrank: " + memberr.rank + "\nstep: " + memberr.step + "\nledger:  UEC" + memberr.ledger + "\nnummissions: " + memberr.nummissions + "\nnumlead: " + memberr.numlead + "\ndatepromoted: " + memberr.datepromoted + "\ndatestepincrease: " + memberr.datestepincrease + "\ndatejoined: " + memberr.datejoined + "\nDays Until Promotion : " + daystopromo + "\nDays Until Step Increase : " + daystostep2 + "\nChat Frequency : " + chatfreqmonth);
                                await ReplyAsync("", false, builder.Build());

                            }

                        }
                        catch (Exception ex)
                        {
                            // Logging here keeps one bad row, such as an unparseable date, from
                            // stopping the report for the remaining members.
                            Feedback.Error(ex.ToString());
                        }
                    }

                }
            }
            /// <summary>
            /// Generates a slimmed down report of the department.
            /// </summary>
            [Command("short")]
            public async Task Short() {
                // The same three-role gate as the long report; callers without a matching role get
                // no output.
                var user = Context.User as SocketGuildUser;
                var rolemanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var roledirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var rolepartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                if (user.Roles.Contains(rolemanager) || user.Roles.Contains(roledirector) || user.Roles.Contains(rolepartner))
                {
                    //Setting initial variables   
                    List<Member> listedmember = new List<Member>();
                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                    // The same query as the long report, but only the columns the one-line summary
                    // needs are copied.
                    using (SqlCommand myCommandSelect = new SqlCommand("SELECT * FROM DiscordMembers WHERE datepromoted IS NOT NULL", myConnection))
                    {
                        myConnection.Open();
                        SqlDataReader myReaderSelect = myCommandSelect.ExecuteReader();
                        try
                        {
                            while (myReaderSelect.Read())
                            {
                                var newMember = new Member();
                                newMember.spectrumhandle = myReaderSelect["spectrumHandle"].ToString();
                                newMember.datepromoted = myReaderSelect["datepromoted"].ToString();
                                newMember.rank = myReaderSelect["rank"].ToString();
                                newMember.step = Convert.ToInt32(myReaderSelect["step"]);
                                newMember.ledger = myReaderSelect["ledger"].ToString();
                                // The active column is read only by this command and decides the
                                // inactive line below.
                                newMember.active = Convert.ToBoolean(myReaderSelect["active"]);
                                listedmember.Add(newMember); // Add the new Member to the list
                            }
                        }
                        catch (Exception ex)
                        {
                            Feedback.Error(ex.ToString());
                        }
                        myConnection.Close();
                    }
                    // One short chat line is sent per member that matches a branch below.
                    foreach (Member memberr in listedmember)
                    {
                        try
                        {
                            DateTime PromoDate = Convert.ToDateTime(memberr.datepromoted);
                            DateTime RightDate = DateTime.Now;
                            // The inactive check runs before any rank test, so an inactive member
                            // gets only the black-circle line, whatever their rank.
                            if (!memberr.active)
                            {
                                await ReplyAsync(":black_circle:  **" + memberr.spectrumhandle + "** is inactive.");
                                continue;
                            }
                            // The eligibility test uses the unrounded TotalDays, while the
                            // countdown below uses the rounded value.
                            if ((RightDate - PromoDate).TotalDays >= 49 &&  memberr.rank == "Associate")
                            {
                                await ReplyAsync(":large_blue_circle: **" + memberr.spectrumhandle + "** :: Rank: " + memberr.rank + " :: Step:" + memberr.step+"");
                                continue;
                            }
                            else if ((RightDate - PromoDate).TotalDays < 49 && memberr.rank == "Associate")
                            {
                                // Because of that rounding, 48.6 elapsed days is below 49 and
                                // takes this branch, yet it prints 49 - 49 = 0 days remaining.
                                await ReplyAsync(":red_circle: **" + memberr.spectrumhandle + "** :: Rank: " + memberr.rank + " :: Step:" + memberr.step + " :: days until promotable : " + (49 - Convert.ToInt32((RightDate - PromoDate).TotalDays)) + "");
                                continue;
                            }
                            else if ((RightDate - PromoDate).TotalDays >= 84 && memberr.rank == "Senior Associate")
                            {
                                await ReplyAsync(":large_blue_circle: **" + memberr.spectrumhandle + "** :: Rank: " + memberr.rank + " :: Step:" + memberr.step + "");
                                continue;
                            }
                            else if ((RightDate - PromoDate).TotalDays < 84 && memberr.rank == "Senior Associate")
                            {
                                // This is the last branch, so it needs no continue; an active
                                // member with any other rank matches no branch and gets no line.
                                await ReplyAsync(":red_circle: **" + memberr.spectrumhandle + "** :: Rank: " + memberr.rank + " :: Step:" + memberr.step + " :: days until promotable: " + (84 - Convert.ToInt32((RightDate - PromoDate).TotalDays)) + "");
                            }

                        }
                        catch (Exception ex)
                        {
                            Feedback.Error(ex.ToString());
                        }
                    }
                    // The legend and the completion marker are sent once after the loop, even when
                    // no member produced a line.
                    await ReplyAsync("------\n:large_blue_circle: : Promotable\n:red_circle: : Not Promotable\n:octagonal_sign: Task Complete :octagonal_sign: ");
                }
            }
            /// <summary>
            /// Generates a report that lists the members that are eligible for promotion.
            /// </summary>
            [Command("promotable")]
            public async Task Promotable()
            {
                var user = Context.User as SocketGuildUser;
                var rolemanager = user.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var roledirector = user.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var rolepartner = user.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                if (user.Roles.Contains(rolemanager) || user.Roles.Contains(roledirector) || user.Roles.Contains(rolepartner))
                {
                    //Setting initial variables   
                    List<Member> listedmember = new List<Member>();
                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                    // The same member query again; only handle, date, rank, step and ledger are
                    // copied, and the active flag is not read here.
                    using (SqlCommand myCommandSelect = new SqlCommand("SELECT * FROM DiscordMembers WHERE datepromoted IS NOT NULL", myConnection))
                    {
                        myConnection.Open();
                        SqlDataReader myReaderSelect = myCommandSelect.ExecuteReader();
                        try
                        {
                            while (myReaderSelect.Read())
                            {
                                var newMember = new Member();
                                newMember.spectrumhandle = myReaderSelect["spectrumHandle"].ToString();
                                newMember.datepromoted = myReaderSelect["datepromoted"].ToString();
                                newMember.rank = myReaderSelect["rank"].ToString();
                                newMember.step = Convert.ToInt32(myReaderSelect["step"]);
                                newMember.ledger = myReaderSelect["ledger"].ToString();
                                listedmember.Add(newMember); // Add the new Member to the list
                            }
                        }
                        catch (Exception ex)
                        {
                            Feedback.Error(ex.ToString());
                        }
                        myConnection.Close();
                    }
                    // Only members who have passed their rank's threshold produce a line; all
                    // other members are silently skipped.
                    foreach (Member memberr in listedmember)
                    {
                        try
                        {
                            DateTime PromoDate = Convert.ToDateTime(memberr.datepromoted);
                            DateTime RightDate = DateTime.Now;
                            // The 49-day Associate and 84-day Senior Associate thresholds match
                            // the other two reports, compared on unrounded elapsed days.
                            if ((RightDate - PromoDate).TotalDays >= 49 && memberr.rank == "Associate")
                            {
                                await ReplyAsync(":large_blue_circle:**" + memberr.spectrumhandle + "** :: Rank: " + memberr.rank + " :: Step:" + memberr.step + "");
                                continue;
                            }
                            else if ((RightDate - PromoDate).TotalDays >= 84 && memberr.rank == "Senior Associate")
                            {
                                // No inactive filter applies here, so an inactive member who is
                                // past the threshold is still listed.
                                await ReplyAsync(":large_blue_circle:**" + memberr.spectrumhandle + "** :: Rank: " + memberr.rank + " :: Step:" + memberr.step + "");
                            }

                        }
                        catch (Exception ex)
                        {
                            Feedback.Error(ex.ToString());
                        }
                    }

                    // The completion marker is sent after every member has been checked, even when
                    // none of them was promotable.
                    await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");

                }
            }

        }
    }
}
