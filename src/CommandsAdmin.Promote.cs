/*
 * Implements a "promote" chat command that moves a guild member up one step in a fixed ladder of
 * rank roles: Contractor, Intern, Associate, Senior Associate, Manager, Director, Partner. The
 * method looks up every rank role by name. It picks a branch from the first ladder role the target
 * holds and checks that the caller holds a role senior enough for that step. It then swaps the
 * roles, posts an announcement embed that mentions the RalraVia role, and updates the member's row
 * in DiscordMembers. Exceptions inside the try are passed to Feedback.Error, and nothing already
 * done is undone.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Discord;
using Discord.WebSocket;
using Discord.Commands;
using HtmlAgilityPack;
using System.Data.SqlClient;

namespace HumanResources
{
    public partial class CommandsAdmin : ModuleBase
    {
        /// <summary>
        /// duser is the member being promoted, and usr is the member who invoked the command. Only
        /// usr's roles decide whether the step is allowed.
        /// </summary>
        [Command("promote")]
        public async Task Promote(SocketGuildUser duser)
        {
            #region SocketVariables
            // The cast uses "as", so a caller that is not a guild member yields null. The first
            // usr.Roles check then throws a NullReferenceException, which the catch below logs.
            SocketGuildUser usr = Context.User as SocketGuildUser;
            // Roles are matched by exact, case-sensitive name in the target's guild.
            // FirstOrDefault returns null when no role has that name, and the first role wins when
            // names repeat. A null role makes Contains false, so a rank role missing from the
            // guild makes its branch unreachable.
            var contractor = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Contractor");
            var intern = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Intern");
            var associate = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Associate");
            var seniorassociate = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
            var manager = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
            var director = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
            var partner = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
            // Every announcement, including the error one, mentions this role. If the guild has no
            // RalraVia role, reading Mention throws inside the try and the exception is logged
            // instead of the message being sent.
            var ralraviarole = duser.Guild.Roles.FirstOrDefault(x => x.Name == "RalraVia");
            #endregion
            // The permission refusal goes back through ReplyAsync, while the announcements are
            // sent to Context.Channel.
            string userperms = "You do not have the permissions to use this command.";
            // Unlike the rank roles, Human Resources is looked up in Context.Guild, the guild the
            // command came from. Holding it allows every promotion step.
            var humanresources = Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
            // Role changes, the message and the database write run in sequence with no rollback.
            // If AddRoleAsync succeeds and RemoveRoleAsync then throws, the member keeps both rank
            // roles and the database row stays at the old rank.
            try
            {
                #region Contractor2Associate
                // The order of this if/else chain decides which step applies when a member holds
                // several rank roles. For example, a member with both Intern and Associate gets
                // the Intern-to-Associate step, because Intern is tested first.
                if (duser.Roles.Contains(contractor))
                {
                    // Any Manager, Director, Partner or Human Resources member may take a
                    // Contractor to Associate.
                    if (usr.Roles.Contains(manager) || usr.Roles.Contains(director) || usr.Roles.Contains(partner) || usr.Roles.Contains(humanresources))
                    {
                        #region RoleChange
                        // Only the Contractor step also grants the RalraVia role. The new roles
                        // are added before the old one is removed, so a failure partway leaves
                        // extra roles rather than none.
                        await duser.AddRoleAsync(ralraviarole);
                        await duser.AddRoleAsync(associate);
                        await duser.RemoveRoleAsync(contractor);
                        #endregion
                        #region Messages 
                        var embed = new EmbedBuilder();
                        embed.WithColor(Color.LighterGrey);
                        embed.WithThumbnailUrl("https://image.ibb.co/b6Vc5q/IPLogo.png");
                        embed.WithAuthor("Welcome to RalraVia, " + duser.Username + "!");
                        embed.WithDescription("Everyone, welcome our newest member!");
                        // The mention is the plain message text, which pings the RalraVia role.
                        // The false argument sends the message without text-to-speech, and the
                        // embed is attached to the same message.
                        await Context.Channel.SendMessageAsync($"{ralraviarole.Mention}", false, embed.Build());
                        #endregion
                        #region Database
                        using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                        // This is the only update that also zeroes nummissions, numlead and
                        // ledger. If no row has this discordID, the UPDATE changes zero rows
                        // without an error, because the count from ExecuteNonQuery is not checked.
                        using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET datepromoted=@datepromoted, datestepincrease=@datestepincrease, rank=@rank, step=@step, nummissions=@nummissions, numlead=@numlead, ledger=@ledger WHERE discordID=@discordID", con))
                        {
                            // A single zero is reused for the step and for every counter
                            // parameter.
                            int z = 0;
                            // Dates are stored as text from DateTime.Now.ToString(), which means
                            // local time in the current culture's format. The two separate calls
                            // can differ by a few ticks.
                            cmd.Parameters.Add(new SqlParameter("@datepromoted", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@datestepincrease", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@rank", "Associate"));
                            cmd.Parameters.Add(new SqlParameter("@step", z));
                            cmd.Parameters.Add(new SqlParameter("@nummissions", z));
                            cmd.Parameters.Add(new SqlParameter("@numlead", z));
                            cmd.Parameters.Add(new SqlParameter("@ledger", z));
                            // Discord ids are ulong. Casting to decimal keeps every value exact,
                            // whereas a cast to long would turn an id above long.MaxValue
                            // negative.
                            cmd.Parameters.Add(new SqlParameter("@discordID", (decimal)duser.Id));
                            // If ExecuteNonQuery throws, Close is skipped, the connection is
                            // disposed on the way out, and the catch handles the exception.
                            con.Open();
                            cmd.ExecuteNonQuery();
                            con.Close();
                        }
                        #endregion
                    }
                    else
                        await ReplyAsync(userperms);
                }
                #endregion
                #region Intern2Associate
                else if (duser.Roles.Contains(intern))
                {
                    // The Intern step allows the same caller roles as the Contractor step. It adds
                    // no RalraVia role, so an Intern is expected to hold it already for full
                    // membership.
                    if (usr.Roles.Contains(manager) || usr.Roles.Contains(director) || usr.Roles.Contains(partner) || usr.Roles.Contains(humanresources))
                    {
                        #region RoleChange
                        await duser.AddRoleAsync(associate);
                        await duser.RemoveRoleAsync(intern);
                        #endregion
                        #region Messages
                        var embed = new EmbedBuilder();
                        embed.WithColor(Color.LighterGrey);
                        embed.WithThumbnailUrl("https://image.ibb.co/b6Vc5q/IPLogo.png");
                        embed.WithAuthor(duser.Username + " is now a full RalraVia member!");
                        embed.WithDescription("Everyone offer your congratulations!");
                        await Context.Channel.SendMessageAsync($"{ralraviarole.Mention}", false, embed.Build());
                        #endregion
                        #region DatabaseStuff
                        using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                        // From here on, each update writes only the two dates, rank and step.
                        // Mission, lead and ledger counts carry over unchanged.
                        using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET datepromoted=@datepromoted, datestepincrease=@datestepincrease, rank=@rank, step=@step WHERE discordID=@discordID", con))
                        {
                            int z = 0;
                            cmd.Parameters.Add(new SqlParameter("@datepromoted", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@datestepincrease", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@rank", "Associate"));
                            cmd.Parameters.Add(new SqlParameter("@step", z));
                            cmd.Parameters.Add(new SqlParameter("@discordID", (decimal)duser.Id));
                            con.Open();
                            cmd.ExecuteNonQuery();
                            con.Close();
                        }
                        #endregion
                    }
                    else
                        await ReplyAsync(userperms);
                }
                #endregion
                #region Associate2SeniorAssociate
                else if (duser.Roles.Contains(associate))
                {
                    // Associate to Senior Associate still allows Managers, so any Manager can make
                    // a Senior Associate.
                    if (usr.Roles.Contains(manager) || usr.Roles.Contains(director) || usr.Roles.Contains(partner) || usr.Roles.Contains(humanresources))
                    {
                        #region RoleChange
                        await duser.AddRoleAsync(seniorassociate);
                        await duser.RemoveRoleAsync(associate);
                        #endregion
                        #region Messages
                        var embed = new EmbedBuilder();
                        embed.WithColor(Color.LighterGrey);
                        embed.WithThumbnailUrl("https://image.ibb.co/b6Vc5q/IPLogo.png");
                        embed.WithAuthor(duser.Username + " has promoted!");
                        embed.WithDescription("Everyone offer your congratulations! This is the most important leadership position in RalraVia!");
                        await Context.Channel.SendMessageAsync($"{ralraviarole.Mention}", false, embed.Build());
                        #endregion
                        #region DatabaseStuff
                        using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                        using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET datepromoted=@datepromoted, datestepincrease=@datestepincrease, rank=@rank, step=@step WHERE discordID=@discordID", con))
                        {
                            int z = 0;
                            cmd.Parameters.Add(new SqlParameter("@datepromoted", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@datestepincrease", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@rank", "Senior Associate"));
                            cmd.Parameters.Add(new SqlParameter("@step", z));
                            cmd.Parameters.Add(new SqlParameter("@discordID", (decimal)duser.Id));
                            con.Open();
                            cmd.ExecuteNonQuery();
                            con.Close();
                        }
                        #endregion
                    }
                    else
                        await ReplyAsync(userperms);
                }
                #endregion
                #region SeniorAssociate2Manager
                else if (duser.Roles.Contains(seniorassociate))
                {
                    // From this step on, Managers can no longer authorize. Only Director, Partner
                    // or Human Resources may make a Manager.
                    if (usr.Roles.Contains(director) || usr.Roles.Contains(partner) || usr.Roles.Contains(humanresources))
                    {
                        #region RoleChange
                        await duser.AddRoleAsync(manager);
                        await duser.RemoveRoleAsync(seniorassociate);
                        #endregion
                        #region Messages
                        var embed = new EmbedBuilder();
                        embed.WithColor(Color.LighterGrey);
                        embed.WithThumbnailUrl("https://image.ibb.co/b6Vc5q/IPLogo.png");
                        embed.WithAuthor(duser.Username + " has promoted!");
                        embed.WithDescription("Everyone offer your congratulations! Managers have a lot of responsibility on their backs, so cut this guy some slack!");
                        await Context.Channel.SendMessageAsync($"{ralraviarole.Mention}", false, embed.Build());
                        #endregion
                        #region DatabaseStuff
                        using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                        using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET datepromoted=@datepromoted, datestepincrease=@datestepincrease, rank=@rank, step=@step WHERE discordID=@discordID", con))
                        {
                            int z = 0;
                            cmd.Parameters.Add(new SqlParameter("@datepromoted", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@datestepincrease", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@rank", "Manager"));
                            cmd.Parameters.Add(new SqlParameter("@step", z));
                            cmd.Parameters.Add(new SqlParameter("@discordID", (decimal)duser.Id));
                            con.Open();
                            cmd.ExecuteNonQuery();
                            con.Close();
                        }
                        #endregion
                    }
                    else
                        await ReplyAsync(userperms);
                }
                #endregion
                #region Manager2Director
                else if (duser.Roles.Contains(manager))
                {
                    // Only Partner or Human Resources may create a Director. A Director cannot
                    // promote someone to their own rank.
                    if (usr.Roles.Contains(partner) || usr.Roles.Contains(humanresources))
                    {
                        #region RoleChange
                        await duser.AddRoleAsync(director);
                        await duser.RemoveRoleAsync(manager);
                        #endregion
                        #region Messages
                        var embed = new EmbedBuilder();
                        embed.WithColor(Color.LighterGrey);
                        embed.WithThumbnailUrl("https://image.ibb.co/b6Vc5q/IPLogo.png");
                        embed.WithAuthor(duser.Username + " has promoted!");
                        embed.WithDescription("Everyone offer your congratulations! Directors are the brainiacs of the Organization!");
                        await Context.Channel.SendMessageAsync($"{ralraviarole.Mention}", false, embed.Build());
                        #endregion
                        #region DatabaseStuff
                        using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                        using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET datepromoted=@datepromoted, datestepincrease=@datestepincrease, rank=@rank, step=@step WHERE discordID=@discordID", con))
                        {
                            int z = 0;
                            cmd.Parameters.Add(new SqlParameter("@datepromoted", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@datestepincrease", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@rank", "Director"));
                            cmd.Parameters.Add(new SqlParameter("@step", z));
                            cmd.Parameters.Add(new SqlParameter("@discordID", (decimal)duser.Id));
                            con.Open();
                            cmd.ExecuteNonQuery();
                            con.Close();
                        }
                        #endregion
                    }
                    else
                        await ReplyAsync(userperms);
                }
                #endregion
                #region Director2Partner
                else if (duser.Roles.Contains(director))
                {
                    // The Director-to-Partner step uses the same rule: only Partner or Human
                    // Resources.
                    if (usr.Roles.Contains(partner) || usr.Roles.Contains(humanresources))
                    {
                        #region RoleChange
                        // Partner is the top of the ladder. A member who holds Partner and no
                        // lower rank role matches none of the branches and lands in the error
                        // branch.
                        await duser.AddRoleAsync(partner);
                        await duser.RemoveRoleAsync(director);
                        #endregion
                        #region Messages
                        var embed = new EmbedBuilder();
                        embed.WithColor(Color.LighterGrey);
                        embed.WithThumbnailUrl("https://image.ibb.co/b6Vc5q/IPLogo.png");
                        embed.WithAuthor(duser.Username + " has promoted!");
                        embed.WithDescription("Everyone offer your congratulations to our newest Partner!");
                        await Context.Channel.SendMessageAsync($"{ralraviarole.Mention}", false, embed.Build());
                        #endregion
                        #region DatabaseStuff
                        using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                        using (SqlCommand cmd = new SqlCommand("UPDATE DiscordMembers SET datepromoted=@datepromoted, datestepincrease=@datestepincrease, rank=@rank, step=@step WHERE discordID=@discordID", con))
                        {
                            int z = 0;
                            cmd.Parameters.Add(new SqlParameter("@datepromoted", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@datestepincrease", DateTime.Now.ToString()));
                            cmd.Parameters.Add(new SqlParameter("@rank", "Partner"));
                            cmd.Parameters.Add(new SqlParameter("@step", z));
                            cmd.Parameters.Add(new SqlParameter("@discordID", (decimal)duser.Id));
                            con.Open();
                            cmd.ExecuteNonQuery();
                            con.Close();
                        }
                        #endregion
                    }
                    else
                        await ReplyAsync(userperms);
                }
                #endregion
                #region Error
                else
                {
                    // This branch is reached when the target holds none of the ladder roles found
                    // in the guild, including a lone Partner. No permission check runs here, so
                    // any caller gets the error announcement. No roles or rows change.
                    var embed = new EmbedBuilder();
                    embed.WithColor(Color.LighterGrey);
                    embed.WithThumbnailUrl("https://image.ibb.co/b6Vc5q/IPLogo.png");
                    embed.WithAuthor("ERROR");
                    embed.WithDescription("There was a promotional error.");
                    await Context.Channel.SendMessageAsync($"{ralraviarole.Mention}", false, embed.Build());
                }
                #endregion
            }
            catch (Exception ERROR)
            {
                // The exception's full text, including its stack trace, is handed to
                // Feedback.Error. The method sends nothing further to the channel after a failure.
                Feedback.Error(ERROR.ToString());
            }
        }
    }
}
