/*
 * Discord commands that let holders of ranking roles look up members and demote them one rank.
 * Each command first resolves role objects by their display names in the current guild and allows
 * the call only if the caller holds one of the allowed roles. The lookup command reads the
 * DiscordMembers table through Settings.ConnectionString. The demote command changes the target's
 * Discord roles first and then writes the new rank name to the same table, so the table's rank
 * text follows the role names used here.
 */
using System;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using System.Linq;
using HtmlAgilityPack;
using CodenameGenerator;
using System.Timers;
using System.Data.SqlClient;
using Discord.WebSocket;
using System.Data.Sql;
using Microsoft.Extensions.DependencyInjection;

namespace HumanResources
{
    public partial class CommandsAdmin : ModuleBase
    {
        /// <summary>
        /// Holds one member's data as public fields; apart from discordID, step and active, every
        /// value is kept as a string.
        /// </summary>
        public class Member
        {
            /// <summary>
            /// A long, the same type the queries below pass for the discordID column after
            /// converting the unsigned Discord ID.
            /// </summary>
            public long discordID;
            public string datejoined;
            public string datepromoted;
            public string datestepincrease;
            public string rank;
            public int step;
            public string nummissions;
            public string numlead;
            public string ledger;
            public string discorduserdisr;
            public string spectrumhandle;
            public string lastChat;
            public string party;
            public string checkedOn;
            public string assignedToId;
            public string assignedToName;
            public bool active;
        }
        /// <summary>
        /// A nested module whose group name prefixes its commands, so they are called as info
        /// search, info userinfo and info channel.
        /// </summary>
        [Group("info")]
        public class Info : ModuleBase
        {
            /// <summary>
            /// Replies with the stored name and ID for the given user, or for the caller, taken
            /// from the database rather than from Discord.
            /// </summary>
            [Command("search")]
            public async Task search(Discord.IUser duser = null)
            {
                // FirstOrDefault yields null when no role has that exact name, and Contains(null)
                // below is then false, so a missing role never grants access.
                var manager = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var director = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var partner = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var admin = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var permerr = "You do not have the permissions to use this command.";

                var usr = base.Context.User as SocketGuildUser;
                // Any one of the four roles is enough; the same check is repeated in each command
                // of this module.
                if (usr.Roles.Contains(manager) || usr.Roles.Contains(director) || usr.Roles.Contains(partner) || usr.Roles.Contains(admin))
                {
                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                    try
                    {
                        myConnection.Open();
                        SqlCommand myCommand = new SqlCommand(@"SELECT * FROM DiscordMembers WHERE discordID=@id", myConnection);
                        // The ID is converted to long for the discordID column. With no user
                        // argument the caller's own record is looked up.
                        myCommand.Parameters.Add(new SqlParameter("@id", Convert.ToInt64((duser ?? Context.User).Id)));
                        // The reader is not disposed explicitly; disposing the connection at the
                        // end of the enclosing block closes it.
                        var myReader = myCommand.ExecuteReader();
                        // Each matching row produces its own reply. If no row has this ID, the
                        // loop never runs and the command sends nothing at all.
                        while (myReader.Read())
                        {
                            await ReplyAsync($"**Username:** {myReader["discordUserDiscr"]}" + "\n" + $"**ID:** {myReader["discordID"]}");
                        }
                        myConnection.Close();
                    }
                    catch (Exception e)
                    {
                        // Any failure while opening, querying or replying is reported back in the
                        // channel as the full exception text.
                        await ReplyAsync(e.ToString());
                    }
                }
                else
                {
                    await ReplyAsync(permerr);
                }

                
            }
            /// <summary>
            /// The aliases let the same method run as info user or info whois.
            /// </summary>
            [Command("userinfo")]
            [Summary("Returns info about the current user, or the user parameter, if one passed.")]
            [Alias("user", "whois")]
            public async Task UserInfo([Summary("The (optional) user to get info for")] Discord.IUser user = null)
            {
                var manager = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var director = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var partner = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var admin = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var permerr = "You do not have the permissions to use this command.";

                var usr = base.Context.User as SocketGuildUser;
                if (usr.Roles.Contains(manager) || usr.Roles.Contains(director) || usr.Roles.Contains(partner) || usr.Roles.Contains(admin))
                {
                    // With no user argument this falls back to the client's own account,
                    // Context.Client.CurrentUser.
                    var userInfo = user ?? base.Context.Client.CurrentUser;
                    await ReplyAsync(
                    $"**Username:** {userInfo.Username}#{userInfo.Discriminator}" + "\n" +
                    $"**Status: **{userInfo.Status}" + "\n" +
                    $"**Created:** {userInfo.CreatedAt}" + "\n" +
                    $"**Game:** {userInfo.Activities.FirstOrDefault()?.Name}" + "\n" +
                    $"**ID: **{userInfo.Id}");
                }
                else
                {
                    await ReplyAsync(permerr);
                }
                
            }

            /// <summary>
            /// Shows the name, ID and creation time of a channel. Without an argument it uses the
            /// channel the command was typed in.
            /// </summary>
            [Command("channel")]
            public async Task Channel(IChannel channel = null)
            {
                var manager = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
                var director = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
                var partner = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
                var admin = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
                var permerr = "You do not have the permissions to use this command.";

                var usr = base.Context.User as SocketGuildUser;
                if (usr.Roles.Contains(manager) || usr.Roles.Contains(director) || usr.Roles.Contains(partner) || usr.Roles.Contains(admin))
                {
                    // The null-coalescing fallback gives Context.Channel, so the reply always has
                    // a channel to describe.
                    var channelInfo = channel ?? base.Context.Channel;
                    await ReplyAsync(
                    $"**Name:** {channelInfo.Name}" + "\n" +
                    $"**ID:** {channelInfo.Id}" + "\n" +
                    $"**Created on:** {channelInfo.CreatedAt}");
                }
                else
                {
                    await ReplyAsync(permerr);
                }
                
            }
        }
        /// <summary>
        /// Lowers the target by one rank: Associate to Contractor, Senior Associate to Associate,
        /// Manager to Senior Associate, Director to Manager, Partner to Director. The required
        /// caller roles rise with the target's rank.
        /// </summary>
        [Command("demote")]
        public async Task Demote(SocketGuildUser duser)
        {
            var user = base.Context.User as SocketGuildUser;
            var contractor = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Contractor");
            var associate = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Associate");
            var seniorassociate = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Senior Associate");
            var manager = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Manager");
            var director = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Director");
            var partner = duser.Guild.Roles.FirstOrDefault(x => x.Name == "Partner");
            var ralraviarole = duser.Guild.Roles.FirstOrDefault(x => x.Name == "RalraVia");
            var permerr = "You do not have the permissions to use this command.";
            var admin = base.Context.Guild.Roles.FirstOrDefault(x => x.Name == "Human Resources");
            // A single try covers every branch, so a failure in a role change or in the database
            // update sends no reply to the channel.
            try
            {
                // The branches are tested in this order, and only the first rank the target holds
                // is handled. For example, a target holding both Manager and Partner matches the
                // Manager test and becomes Senior Associate.
                if (duser.Roles.Contains(associate))
                {
                    // Associates may be demoted by a Manager, Director, Partner or Human Resources
                    // member.
                    if (user.Roles.Contains(manager) || user.Roles.Contains(director) || user.Roles.Contains(partner) || user.Roles.Contains(admin))
                    {
                        // Only this branch removes the RalraVia role. In this branch
                        // the old rank is removed before the new one is added. The other branches
                        // add first and then remove.
                        await duser.RemoveRoleAsync(ralraviarole);
                        await duser.RemoveRoleAsync(associate);
                        await duser.AddRoleAsync(contractor);
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        // The rank text written here must match the role just added, because the
                        // database and the Discord roles are updated separately and nothing rolls
                        // back the role change if the update throws.
                        using (var cmd = new SqlCommand("UPDATE DiscordMembers SET rank=@rank WHERE discordID=@id", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Contractor"));
                            // discordID is stored as a signed long, so the ulong Discord ID is
                            // converted before being bound.
                            cmd.Parameters.Add(new SqlParameter("@id", Convert.ToInt64(duser.Id)));
                            myConnection.Open();
                            cmd.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        // The confirmation is sent only after both the role changes and the row
                        // update have finished without throwing.
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(permerr);
                    }
                }
                else if (duser.Roles.Contains(seniorassociate))
                {
                    // Senior Associates need the same caller roles as Associates: Manager,
                    // Director, Partner or Human Resources.
                    if (user.Roles.Contains(manager) || user.Roles.Contains(director) || user.Roles.Contains(partner) || user.Roles.Contains(admin))
                    {
                        await duser.AddRoleAsync(associate);
                        await duser.RemoveRoleAsync(seniorassociate);
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        using (var cmd = new SqlCommand("UPDATE DiscordMembers SET rank=@rank WHERE discordID=@id", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Associate"));
                            cmd.Parameters.Add(new SqlParameter("@id", Convert.ToInt64(duser.Id)));
                            myConnection.Open();
                            cmd.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(permerr);
                    }
                }
                else if (duser.Roles.Contains(manager))
                {
                    // A Manager can't demote another Manager; Director, Partner or Human Resources
                    // is required.
                    if (user.Roles.Contains(director) || user.Roles.Contains(partner) || user.Roles.Contains(admin))
                    {
                        await duser.AddRoleAsync(seniorassociate);
                        await duser.RemoveRoleAsync(manager);
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        using (var cmd = new SqlCommand("UPDATE DiscordMembers SET rank=@rank WHERE discordID=@id", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Senior Associate"));
                            cmd.Parameters.Add(new SqlParameter("@id", Convert.ToInt64(duser.Id)));
                            myConnection.Open();
                            cmd.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(permerr);
                    }
                }
                else if (duser.Roles.Contains(director))
                {
                    // Demoting a Director needs Partner or Human Resources.
                    if (user.Roles.Contains(partner) || user.Roles.Contains(admin))
                    {
                        await duser.AddRoleAsync(manager);
                        await duser.RemoveRoleAsync(director);
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        using (var cmd = new SqlCommand("UPDATE DiscordMembers SET rank=@rank WHERE discordID=@id", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Manager"));
                            cmd.Parameters.Add(new SqlParameter("@id", Convert.ToInt64(duser.Id)));
                            myConnection.Open();
                            cmd.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(permerr);
                    }
                }
                else if (duser.Roles.Contains(partner))
                {
                    // A Partner target is allowed for a Partner caller as well as Human Resources,
                    // so one Partner can demote another.
                    if (user.Roles.Contains(partner) || user.Roles.Contains(admin))
                    {
                        await duser.AddRoleAsync(director);
                        await duser.RemoveRoleAsync(partner);
                        using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                        using (var cmd = new SqlCommand("UPDATE DiscordMembers SET rank=@rank WHERE discordID=@id", myConnection))
                        {
                            cmd.Parameters.Add(new SqlParameter("@rank", "Director"));
                            cmd.Parameters.Add(new SqlParameter("@id", Convert.ToInt64(duser.Id)));
                            myConnection.Open();
                            cmd.ExecuteNonQuery();
                            myConnection.Close();
                        }
                        await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                    }
                    else
                    {
                        await ReplyAsync(permerr);
                    }
                }
                else
                {
                    // This runs when the target holds none of Associate, Senior Associate,
                    // Manager, Director or Partner. A Contractor, the lowest rank, ends here. The
                    // message mentions the RalraVia role instead of replying to the caller.
                    EmbedBuilder errorembed = new EmbedBuilder();
                    errorembed.WithColor(Color.LighterGrey);
                    errorembed.WithThumbnailUrl("https://images.example/logo.png");
                    errorembed.WithAuthor($"ERROR", null, null);
                    errorembed.WithDescription($"There was a promotional error.");
                    // If the RalraVia role does not exist, ralraviarole is null and reading
                    // Mention throws, which the catch below handles.
                    await Context.Channel.SendMessageAsync(ralraviarole.Mention, false, errorembed.Build());
                }
            }
            catch (Exception e)
            {
                // Errors go to Feedback.Error instead of the channel, so the caller sees no
                // message when a demotion fails here.
                Feedback.Error(e.ToString());
            }
        }

    }

}
