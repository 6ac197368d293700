/*
 * Answers two staff-only chat commands using the DiscordMembers SQL table. User looks up rows by
 * spectrum handle. For each row it queries chatFreqLog for a daily message rate and posts an embed
 * with the days left until promotion and step increase, computed from the promotion date and fixed
 * day thresholds. Position counts members per rank, splits a goal total across three ranks by a
 * ratio in a loop, and posts one embed of positions and goal progress. Both methods first check
 * the caller's guild roles by exact name and reuse one SqlConnection, opening and closing it
 * around each query, and exceptions go to Feedback.Error rather than back to the chat.
 */
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace HumanResources
{
    public partial class CommandsAdmin : ModuleBase
    {
        public partial class Report : ModuleBase
        {
            /// <summary>
            /// Looks up every DiscordMembers row whose spectrumHandle equals the argument and posts
            /// one embed per row; if nothing matches, or the caller lacks a role, nothing is posted
            /// at all.
            /// </summary>
            [Command("user")]
            public async Task User(string user)
            {
                // A caller who is not a guild user makes the as-cast below give null, so the next
                // property access throws and ends up in the final catch, where it is only logged.
                try
                {
                    SocketGuildUser socketGuildUser = Context.User as SocketGuildUser;

                    // A role missing from the guild gives null, which the Contains checks below
                    // never match, so a guild without these role names admits no one.
                    var manager = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                    var director = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                    var partner = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");

                    // Only Manager, Director or Partner may run this; other callers get no reply,
                    // whereas Position answers them with a refusal message.
                    if (socketGuildUser.Roles.Contains(manager) || socketGuildUser.Roles.Contains(director) || socketGuildUser.Roles.Contains(partner))
                    {
                        // Rows are gathered into this list first, so the reading pass over the
                        // connection is finished and closed before the per-member queries reuse
                        // the same connection object.
                        List<Member> members = new List<Member>();

                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);

                        try
                        {
                            // Exact-match lookup; a handle shared by several rows yields several
                            // embeds, one per row.
                            string query = "SELECT * FROM DiscordMembers WHERE spectrumHandle = @spectrumHandle";
                            using (SqlCommand cmd = new SqlCommand(query, myConnection))
                            {
                                // The handle is bound as a parameter value rather than spliced
                                // into the SQL text.
                                cmd.Parameters.Add(new SqlParameter("@spectrumHandle", user));
                                myConnection.Open();
                                SqlDataReader oReader = cmd.ExecuteReader();
                                // A failure while converting a row ends reading at that row;
                                // members already added to the list are still reported below.
                                try
                                {
                                    while (oReader.Read())
                                    {
                                        Member member = new Member();
                                        // Convert.ToInt64 and Convert.ToInt32 throw on a database
                                        // null in discordID or step, which stops the read loop
                                        // through the catch below.
                                        member.discordID = Convert.ToInt64(oReader["discordID"]);
                                        member.spectrumhandle = oReader["spectrumHandle"].ToString();
                                        member.datejoined = oReader["datejoined"].ToString();
                                        member.datepromoted = oReader["datepromoted"].ToString();
                                        member.datestepincrease = oReader["datestepincrease"].ToString();
                                        member.rank = oReader["rank"].ToString();
                                        member.step = Convert.ToInt32(oReader["step"]);
                                        member.nummissions = oReader["nummissions"].ToString();
                                        member.numlead = oReader["numlead"].ToString();
                                        member.ledger = oReader["ledger"].ToString();
                                        member.discorduserdisr = oReader["discordUserDiscr"].ToString();
                                        member.active = Convert.ToBoolean(oReader["active"]);
                                        members.Add(member);
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Feedback.Error(ex.ToString());
                                }
                                // Closing here lets the later queries reopen the same connection;
                                // if Open or ExecuteReader throws, this line is skipped and the
                                // connection may stay open, which is why the later opens check
                                // State first.
                                myConnection.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Feedback.Error(ex.ToString());
                        }
                        try
                        {
                            // Each member has its own try, so a bad date or query failure on one
                            // row is logged and the loop moves on to the next row.
                            foreach (Member member in members)
                            {
                                try
                                {
                                    // Every day count below is measured from the last promotion,
                                    // not from the join date.
                                    DateTime datepromoted = Convert.ToDateTime(member.datepromoted);

                                    // Convert.ToDateTime above throws on an empty or unparseable
                                    // datepromoted string, sending this member to the catch at the
                                    // end with no embed. This is local machine time, while the
                                    // chat queries compare against the database server's
                                    // getdate().
                                    DateTime todayTime = DateTime.Now;

                                    #region chat frequency
                                    Int64 num = 0;
                                    // Counts the member's chatFreqLog rows in the last 30 days;
                                    // Open is called only when the connection is closed, because
                                    // opening an already open SqlConnection throws.
                                    using (SqlCommand cmd2 = new SqlCommand("SELECT COUNT(*) FROM chatFreqLog WHERE discordID=@discordID AND time >= DATEADD(day, -30, getdate()) AND time <= getdate()", myConnection))
                                    {
                                        cmd2.Parameters.Add(new SqlParameter("@discordID", member.discordID));
                                        if (myConnection.State == System.Data.ConnectionState.Closed)
                                        {
                                            myConnection.Open();
                                        }
                                        num = Convert.ToInt64(cmd2.ExecuteScalar());
                                        myConnection.Close();
                                    }
                                    double freq = num / 30;
                                    // Finds the member's earliest logged message over all time,
                                    // not just the window, so that members newer than 30 days are
                                    // divided by fewer days.
                                    using (SqlCommand command = new SqlCommand("SELECT MIN(time) FROM chatFreqLog WHERE discordID=@discordID", myConnection))
                                    {
                                        command.Parameters.Add(new SqlParameter("@discordID", member.discordID));
                                        if (myConnection.State == System.Data.ConnectionState.Closed)
                                        {
                                            myConnection.Open();
                                        }
                                        double finalnum;
                                        try
                                        {
                                            command.Connection = myConnection;
                                            // With no rows, MIN returns a database null and
                                            // Convert.ToDateTime throws on it, so the catch
                                            // reports no posts and sets the rate to zero; Close
                                            // below is then skipped and the connection stays open
                                            // for the next State check.
                                            DateTime dateTime = Convert.ToDateTime(command.ExecuteScalar());

                                            myConnection.Close();

                                            TimeSpan timeDifference = DateTime.Now - dateTime;

                                            // The divisor is days since the first message, capped
                                            // at 30 to match the count window. Example: a first
                                            // post 10 days ago and 25 counted messages give 25 /
                                            // 10 = 2.5 per day; a first post 45 days ago and 60
                                            // messages give 60 / 30 = 2.
                                            finalnum = timeDifference.TotalDays;
                                            if (finalnum > 30)
                                            {
                                                finalnum = 30;
                                            }
                                            // num is Int64 and finalnum is double, so this is
                                            // floating-point division and keeps fractions.
                                            freq = num / finalnum;
                                        }
                                        catch
                                        {
                                            Feedback.Error(member.discorduserdisr + " has not posted in the last 30 days.");
                                            freq = 0;
                                        }
                                    }
                                    #endregion
                                    // Rank picks the promotion threshold: 49 days for Associate,
                                    // and 84 for Senior Associate and for every other rank through
                                    // the final else.
                                    if (member.rank == "Associate")
                                    {
                                        // Days left equal the threshold minus days since
                                        // promotion; Convert.ToInt32 rounds the fractional day
                                        // count to the nearest whole number, with halves going to
                                        // even. Example: promoted 30.6 days ago gives 49 - 31 =
                                        // 18, and a negative result means the threshold has
                                        // passed.
                                        int promonum = 49 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        int stepnum;
                                        // Step thresholds are 21, 49, 84, 126 and 182 days for
                                        // steps 0 to 4, all counted from datepromoted rather than
                                        // datestepincrease; step 1 promoted 30 days ago gives 49 -
                                        // 30 = 19.
                                        if (member.step == 0)
                                        {
                                            stepnum = 21 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }else if (member.step == 1)
                                        {
                                            stepnum = 49 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }else if (member.step == 2)
                                        {
                                            stepnum = 84 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 3)
                                        {
                                            stepnum = 126 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }else if (member.step == 4)
                                        {
                                            stepnum = 182 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else
                                        {
                                            // Any step outside 0 to 4 shows 999 instead of a day
                                            // count.
                                            stepnum = 999;
                                        }

                                        EmbedBuilder builder = new EmbedBuilder();
                                        // The embed is grey while promotion days remain and turns
                                        // green once the count reaches zero or below.
                                        if(promonum >= 1)
                                        {
                                            builder.WithColor(Color.LighterGrey);
                                        }
                                        else
                                        {
                                            builder.WithColor(Color.Green);
                                        }
                                        
                                        builder.WithAuthor("Discord Name : " + member.discorduserdisr, null, null);
                                        // ledger, nummissions and numlead are shown exactly as the
                                        // strings read from the row, and freq prints with default
                                        // double formatting.
                                        builder.WithDescription("spectrumHandle: " + member.spectrumhandle +
                                            "\ndiscordID: " + member.discordID +
                                            "\nrank: " + member.rank +
                                            "\nstep: " + member.step.ToString() +
                                            "\nledger:  UEC" + member.ledger +
                                            "\nnummissions: " + member.nummissions +
                                            "\nnumlead: " + member.numlead +
                                            "\ndatepromoted: " + member.datepromoted +
                                            "\ndatestepincrease: " + member.datestepincrease +
                                            "\ndatejoined: " + member.datejoined +
                                            "\nDays Until Promotion : " + promonum.ToString() + 
                                            "\nDays Until Step Increase : " + stepnum.ToString() +
                                            "\nChat Frequency : " + freq);

                                        // Empty text plus an embed; each member row is sent as its
                                        // own message.
                                        await ReplyAsync("",false, builder.Build());
                                    }
                                    else if (member.rank == "Senior Associate")
                                    {
                                        // Same layout and step table as the Associate branch, but
                                        // with an 84-day promotion threshold.
                                        int promonum = 84 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        int stepnum;
                                        if (member.step == 0)
                                        {
                                            stepnum = 21 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 1)
                                        {
                                            stepnum = 49 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 2)
                                        {
                                            stepnum = 84 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 3)
                                        {
                                            stepnum = 126 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 4)
                                        {
                                            stepnum = 182 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else
                                        {
                                            stepnum = 999;
                                        }

                                        EmbedBuilder builder = new EmbedBuilder();
                                        if (promonum >= 1)
                                        {
                                            builder.WithColor(Color.LighterGrey);
                                        }
                                        else
                                        {
                                            builder.WithColor(Color.Green);
                                        }
                                        
                                        builder.WithAuthor("Discord Name : " + member.discorduserdisr, null, null);
                                        builder.WithDescription("spectrumHandle: " + member.spectrumhandle +
                                            "\ndiscordID: " + member.discordID +
                                            "\nrank: " + member.rank +
                                            "\nstep: " + member.step.ToString() +
                                            "\nledger:  UEC" + member.ledger +
                                            "\nnummissions: " + member.nummissions +
                                            "\nnumlead: " + member.numlead +
                                            "\ndatepromoted: " + member.datepromoted +
                                            "\ndatestepincrease: " + member.datestepincrease +
                                            "\ndatejoined: " + member.datejoined +
                                            "\nDays Until Promotion : " + promonum.ToString() +
                                            "\nDays Until Step Increase : " + stepnum.ToString() +
                                            "\nChat Frequency : " + freq);

                                        await ReplyAsync("", false, builder.Build());
                                    }
                                    else
                                    {
                                        // Any rank other than the two above lands here, including
                                        // Manager or an empty rank, and uses 84 days as well.
                                        int promonum = 84 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        int stepnum;
                                        if (member.step == 0)
                                        {
                                            stepnum = 21 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 1)
                                        {
                                            stepnum = 49 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 2)
                                        {
                                            stepnum = 84 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 3)
                                        {
                                            stepnum = 126 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else if (member.step == 4)
                                        {
                                            stepnum = 182 - Convert.ToInt32((todayTime - datepromoted).TotalDays);
                                        }
                                        else
                                        {
                                            stepnum = 999;
                                        }

                                        EmbedBuilder builder = new EmbedBuilder();
                                        // Gold for these ranks whatever the promotion day count
                                        // is.
                                        builder.WithColor(Color.Gold);
                                        builder.WithAuthor("Discord Name : " + member.discorduserdisr, null, null);
                                        builder.WithDescription("spectrumHandle: " + member.spectrumhandle +
                                            "\ndiscordID: " + member.discordID +
                                            "\nrank: " + member.rank +
                                            "\nstep: " + member.step.ToString() +
                                            "\nledger:  UEC" + member.ledger +
                                            "\nnummissions: " + member.nummissions +
                                            "\nnumlead: " + member.numlead +
                                            "\ndatepromoted: " + member.datepromoted +
                                            "\ndatestepincrease: " + member.datestepincrease +
                                            "\ndatejoined: " + member.datejoined +
                                            "\nDays Until Promotion : " + promonum.ToString() +
                                            "\nDays Until Step Increase : " + stepnum.ToString() +
                                            "\nChat Frequency : " + freq);

                                        await ReplyAsync("", false, builder.Build());
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // Per-member failures are logged and skipped without telling
                                    // the caller.
                                    Feedback.Error(ex.ToString());
                                }
                            }
                        }catch (Exception ex)
                        {
                            Feedback.Error(ex.ToString());
                        }
                        
                    }
                }catch (Exception ex)
                {
                    Feedback.Error(ex.ToString());
                }
                
            }

            /// <summary>
            /// Reports open positions per rank and how a target headcount splits across ranks; goal
            /// is the total headcount, and ratio is how many members of one rank count toward one
            /// of the next rank.
            /// </summary>
            [Command("position"), Alias(new string[] { "positions" })]
            public async Task Position(int goal, int ratio)
            {

                // These role lookups sit outside the try, so a caller who is not a guild user
                // (null after the as-cast) throws here without being logged by this method's
                // catch.
                SocketGuildUser socketGuildUser = Context.User as SocketGuildUser;

                var associateRole = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Associate");
                var seniorassociateRole = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
                var managerRole = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var director = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var partner = socketGuildUser.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");

                var Unauthorized = "You do not have the permissions to use this command.";

                // Unlike User, holders of the Human Resources role may also run this command; this
                // lookup goes through Context.Guild instead of the caller's guild.
                var role = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");

                int assoc = 0;
                int sassoc = 0;
                int mang = 0;

                try
                {
                    if (socketGuildUser.Roles.Contains(managerRole) || socketGuildUser.Roles.Contains(director) || socketGuildUser.Roles.Contains(partner) || socketGuildUser.Roles.Contains(role))
                    {

                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);

                        // The three count queries differ only in the rank parameter; SQL Server
                        // returns COUNT(*) as int, so the unboxing cast matches.
                        using (SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM DiscordMembers WHERE rank=@rank", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Associate"));
                            myConnection.Open();
                            assoc = (int)cmd.ExecuteScalar();
                            myConnection.Close();
                        }
                        using (SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM DiscordMembers WHERE rank=@rank", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Senior Associate"));
                            myConnection.Open();
                            sassoc = (int)cmd.ExecuteScalar();
                            myConnection.Close();
                        }
                        using (SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM DiscordMembers WHERE rank=@rank", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Manager"));
                            myConnection.Open();
                            mang = (int)cmd.ExecuteScalar();
                            myConnection.Close();
                        }


                        int assocGoal = 0;
                        int sassocGoal = 0;
                        int mangGoal = 0;
                        int goalProgress = 0;

                        // Each pass adds one associate and one unit of progress; every ratio-th
                        // associate also adds a senior, and every ratio-th senior adds a manager,
                        // each counting toward progress, so one pass can push progress past goal.
                        // Example with goal 10 and ratio 3: associates 1 to 8, seniors added at
                        // associates 3 and 6, no manager, and the loop ends at progress 10 with
                        // targets 8, 2 and 0.
                        while (goalProgress < goal)
                        {
                            assocGoal += 1;
                            // A ratio of 0 throws DivideByZeroException here, or at the divisions
                            // below when goal is 0 or less; the catch only logs it, so the caller
                            // gets no reply.
                            var x = assocGoal % ratio;

                            goalProgress += 1;

                            if (x == 0)
                            {
                                sassocGoal += 1;

                                goalProgress += 1;

                                if (sassocGoal % ratio == 0)
                                {
                                    mangGoal += 1;

                                    goalProgress += 1;
                                }
                            }
                        }

                        // Positions depend only on the associate count: seniors = assoc / ratio
                        // and managers = assoc / ratio squared, both by integer division. Example:
                        // 20 associates with ratio 3 give 6 senior and 2 manager positions.
                        int numseniors = assoc / ratio;
                        int nummanager = assoc / (ratio * ratio);

                        EmbedBuilder builder = new EmbedBuilder();
                        builder.WithColor(Color.DarkMagenta);
                        builder.WithAuthor("Job Position Information", null, null);
                        // Available is positions minus current holders and goes negative when a
                        // rank holds more than its share; the progress lines pair live counts with
                        // the loop's targets.
                        builder.WithDescription("**Associates**" +
                            "\nTotal Associates: " + assoc.ToString() + 
                            "\n\n**Senior Associates**" +
                            "\nTotal Seniors: " + sassoc.ToString() + "\nTotal Positions: " + numseniors +
                            "\nAvailable: " + (numseniors - sassoc) + "" +
                            "\n\n**Managers**" +
                            "\nTotal Managers: " + mang.ToString() + "\nTotal Positions: " + nummanager +
                            "\nAvailable: " + (nummanager - mang) +
                            "\n\n**Total Goal Progress**" +
                            "\nCurrent Goal: " + goal +
                            "\nAssociate Goal Progress: " + assoc.ToString() + " / " + assocGoal +
                            "\nSenior Associate Goal Progress: " + sassoc.ToString() + " / " + sassocGoal +
                            "\nManager Goal Progress: " + mang.ToString() + " / " + mangGoal);

                        await ReplyAsync("", false, builder.Build());
                    }
                    else
                    {
                        // Callers without an allowed role get an explicit refusal, not silence.
                        await ReplyAsync(Unauthorized);
                    }
                }catch (Exception ex)
                {
                    // Database and division errors are logged only, and nothing is sent to the
                    // chat.
                    Feedback.Error(ex.ToString());
                }
            }
        }
    }
}
