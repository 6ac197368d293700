/*
 * Walks a guild member through a chat-based onboarding flow that is driven by role membership. A
 * member holding the Newbie role first picks a path with friendly, contractor, joiningOrg or
 * verify. Each of these clears the three setup roles and grants one of them. handle then stores
 * the given handle in the DiscordMembers table, fetches the matching public citizen page, and
 * branches on the member's setup role and the page text. finished turns the setup role into a
 * permanent role and announces it. Roles are resolved by name on each command, so progress lives
 * only in the guild's roles and in the database row keyed by Discord ID. That row must already
 * exist, because every query here is an UPDATE.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using System.Data.SqlClient;
using HtmlAgilityPack;

namespace HumanResources
{
	/// <summary>
	/// Command module in which each public method is a separate chat command. Context is supplied
	/// per invocation, and the class keeps no instance fields, so nothing carries over from one
	/// command to the next.
	/// </summary>
	public class Welcome : ModuleBase
	{
		/// <summary>
		/// Plain record whose field names match the DiscordMembers columns written by handle and
		/// finished. discordID is a long because the queries store the unsigned Discord ID cast to
		/// long.
		/// </summary>
		public class Member
		{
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
		}

		[Command("friendly")]
		public async Task Friendly()
		{
			var duser = Context.User as SocketGuildUser;

			// Each role is found by exact, case-sensitive name. FirstOrDefault yields null when
			// the guild has no such role, and the first match when names repeat.
			var role = (from r in duser.Guild.Roles where r.Name == "Newbie" select r).FirstOrDefault();
			var internrole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
			var contractorrole = (from r in duser.Guild.Roles where r.Name == "setup-contractor" select r).FirstOrDefault();
			var varifyrole = (from r in duser.Guild.Roles where r.Name == "setup-verify" select r).FirstOrDefault();

			// Only members still holding Newbie are moved. Anyone else gets no reply at all from
			// this command, unlike the other three path commands.
			if(duser.Roles.Contains(role))
			{
				// Clearing all three setup roles first lets a member switch paths, because picking
				// again replaces the earlier choice instead of stacking roles. The empty catch
				// hides any failure, and since the removals run in sequence, a throw on the first
				// skips the others.
				try
				{
					await duser.RemoveRoleAsync(internrole);
					await duser.RemoveRoleAsync(contractorrole);
					await duser.RemoveRoleAsync(varifyrole);
				} catch{}
				// Grants the same setup-contractor role and the same STEP 2 prompt as contractor,
				// so handle treats members from both commands identically.
				await duser.AddRoleAsync(contractorrole);
				var customEmbed = new EmbedBuilder();
				customEmbed.WithColor(Color.LighterGrey);
				customEmbed.WithThumbnailUrl("https://img.example/logo.png");
				customEmbed.WithAuthor("STEP 2 : RSI Handle");
				customEmbed.WithDescription("Thank you, next we are going to need your RSI Handle to verify that you are a StarCitizen player. Please go to...\n https://robertsspaceindustries.com/account/settings \nFind your 'Handle'. Once you have it, post your handle here in this channel with the following command:");
				customEmbed.AddField("!handle NAME", "Replace NAME with your Handle.");
				customEmbed.WithFooter("example: !handle spacecadet");
				// The mention is sent as the message text so the member is pinged alongside the
				// embed. The false argument turns off text-to-speech.
				await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());
			}

		}


		/// <summary>
		/// Picks the contractor path. It follows the same flow as friendly, except that members
		/// without Newbie are told the step applies only to setup.
		/// </summary>
		[Command("contractor")]
		public async Task Contractor()
		{
			var duser = Context.User as SocketGuildUser;

			var role = (from r in duser.Guild.Roles where r.Name == "Newbie" select r).FirstOrDefault();
			var internrole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
			var contractorrole = (from r in duser.Guild.Roles where r.Name == "setup-contractor" select r).FirstOrDefault();
			var varifyrole = (from r in duser.Guild.Roles where r.Name == "setup-verify" select r).FirstOrDefault();

			if(duser.Roles.Contains(role))
			{
				try
				{
					await duser.RemoveRoleAsync(internrole);
					await duser.RemoveRoleAsync(contractorrole);
					await duser.RemoveRoleAsync(varifyrole);
				} catch{}
				await duser.AddRoleAsync(contractorrole);
				var customEmbed = new EmbedBuilder();
				customEmbed.WithColor(Color.LighterGrey);
				customEmbed.WithThumbnailUrl("https://img.example/logo.png");
				customEmbed.WithAuthor("STEP 2 : RSI Handle");
				customEmbed.WithDescription("Thank you, next we are going to need your RSI Handle to verify that you are a StarCitizen player. Please go to...\n https://robertsspaceindustries.com/account/settings \nFind your 'Handle'. Once you have it, post your handle here in this channel with the following command:");
				customEmbed.AddField("!handle NAME", "Replace NAME with your Handle.");
				customEmbed.WithFooter("example: !handle spacecadet");
				await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());
			} else {
				await ReplyAsync("This is only performed during setup 2.");
			}

		}

		/// <summary>
		/// Picks the member path by granting setup-intern. handle and finished later read that role
		/// to send the member through application review and into the Intern rank.
		/// </summary>
		[Command("joiningOrg")]
		public async Task JoiningOrg()
		{

			var duser = Context.User as SocketGuildUser;

			var role = (from r in duser.Guild.Roles where r.Name == "Newbie" select r).FirstOrDefault();
			var internrole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
			var contractorrole = (from r in duser.Guild.Roles where r.Name == "setup-contractor" select r).FirstOrDefault();
			var varifyrole = (from r in duser.Guild.Roles where r.Name == "setup-verify" select r).FirstOrDefault();

			if(duser.Roles.Contains(role))
			{
				try
				{
					await duser.RemoveRoleAsync(internrole);
					await duser.RemoveRoleAsync(contractorrole);
					await duser.RemoveRoleAsync(varifyrole);
				} catch{}
				await duser.AddRoleAsync(internrole);
				var customEmbed = new EmbedBuilder();
				customEmbed.WithColor(Color.LighterGrey);
				customEmbed.WithThumbnailUrl("https://img.example/logo.png");
				customEmbed.WithAuthor("STEP 2 : RSI Handle");
				customEmbed.WithDescription("If you haven't already, head over to https://robertsspaceindustries.com/orgs/RALRAVIA and apply to the organization. Upon completing the bot activities, you will enter RalraVia as an 'Intern' pending full membership.");
				customEmbed.AddField("!handle NAME", "Replace NAME with your Handle.");
				customEmbed.WithFooter("example: !handle spacecadet");
				await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());
			} else {
				await ReplyAsync("This is only performed during setup 2.");
			}
		}

		/// <summary>
		/// Picks the verification-only path. setup-verify makes handle take its second branch,
		/// which only confirms the handle; finished has no case for this role and answers with its
		/// error embed.
		/// </summary>
		[Command("verify")]
		public async Task Verify()
		{
			var duser = Context.User as SocketGuildUser;

			var role = (from r in duser.Guild.Roles where r.Name == "Newbie" select r).FirstOrDefault();
			var internrole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
			var contractorrole = (from r in duser.Guild.Roles where r.Name == "setup-contractor" select r).FirstOrDefault();
			var varifyrole = (from r in duser.Guild.Roles where r.Name == "setup-verify" select r).FirstOrDefault();

			if(duser.Roles.Contains(role))
			{
				try
				{
					await duser.RemoveRoleAsync(internrole);
					await duser.RemoveRoleAsync(contractorrole);
					await duser.RemoveRoleAsync(varifyrole);
				} catch{}
				await duser.AddRoleAsync(varifyrole);

				var customEmbed = new EmbedBuilder();
				customEmbed.WithColor(Color.LighterGrey);
				customEmbed.WithThumbnailUrl("https://img.example/logo.png");
				customEmbed.WithAuthor("STEP 2 : RSI Handle");
				customEmbed.WithDescription("To verify your account, please select your spectrum handle from:\n https://robertsspaceindustries.com/account/settings \nand proceed to the next command:");
				customEmbed.AddField("!handle NAME", "Replace NAME with your Handle.");
				customEmbed.WithFooter("example: !handle spacecadet");
				await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());
			} else {
				await ReplyAsync("This is only performed during setup 2.");
			}

		}

		/// <summary>
		/// Records the member's handle and checks it against the public citizen page. The first
		/// branch serves the intern and contractor paths, and the second serves setup-verify. Any
		/// exception is passed to Feedback.Error, and the member then gets no reply.
		/// </summary>
		[Command("handle")]
		public async Task Handle(string handle = null)
		{

			var duser = Context.User as SocketGuildUser;

			// Must be server setup
			var role = (from r in duser.Guild.Roles where r.Name == "Newbie" select r).FirstOrDefault();
			var internrole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
			var contractorrole = (from r in duser.Guild.Roles where r.Name == "setup-contractor" select r).FirstOrDefault();
			var varifyrole = (from r in duser.Guild.Roles where r.Name == "setup-verify" select r).FirstOrDefault();
			var managerrole = (from r in duser.Guild.Roles where r.Name == "Manager" select r).FirstOrDefault();

			try {
			// Both branches require Newbie, and holding setup-verify selects the second, so at
			// most one branch can match.
			if(duser.Roles.Contains(role) && !duser.Roles.Contains(varifyrole))
			{
				// With a C# 8 using declaration, the connection is disposed when the enclosing
				// block ends, including on the early returns below.
				using var con = new SqlConnection(Settings.ConnectionString);
				string query = "UPDATE DiscordMembers SET spectrumHandle = @spectrumHandle WHERE discordID=@discordID";
				using (SqlCommand myCommand = new SqlCommand(query, con))
				{
					// A missing argument leaves handle null, which is stored as SQL NULL. The
					// UPDATE runs before the page is checked, so a handle that later proves
					// unknown stays saved.
					myCommand.Parameters.Add(new SqlParameter("@spectrumHandle", (object)handle ?? DBNull.Value));
					myCommand.Parameters.Add(new SqlParameter("@discordID", (long)duser.Id));
					con.Open();
					myCommand.ExecuteNonQuery();
					con.Close();

					// The handle is percent-escaped so it stays a single path segment. For
					// example, "space cadet" becomes "citizens/space%20cadet", and a null handle
					// gives just "citizens/".
					var url = Settings.RsiSite + "citizens/" + Uri.EscapeDataString(handle ?? string.Empty);
			 
					var web = new HtmlWeb();
					// HtmlWeb.Load performs a synchronous HTTP GET inside this async command, and
					// the HTML it returns is what every check below searches.
					var doc = web.Load(url);

					// An unknown handle is detected from the page text, not from an HTTP status.
					// When the HTML contains this phrase, the member is asked to retry and nothing
					// else changes.
					if (doc.DocumentNode.InnerHtml.Contains("404 - Roberts Space Industries"))
					{
						await ReplyAsync("There was an error with your handle, please make sure that you have the correct handle. https://img.example/handle-help.png");
						return;
					}

					// Any occurrence of the organization name anywhere in the page HTML counts as
					// membership. This case runs for every path, contractors included, and grants
					// setup-intern.
					if(doc.DocumentNode.InnerHtml.Contains("RalraVia"))
					{
						
						var customEmbed = new EmbedBuilder();
						customEmbed.WithColor(Color.LighterGrey);
						customEmbed.WithThumbnailUrl("https://img.example/logo.png");
						customEmbed.WithAuthor("STEP 3 : Evaluation");
						customEmbed.WithDescription("We are excited to have you in RalraVia! To join us, we require two things:");
						customEmbed.AddField("1.", "That your main organization is set to RalraVia after you have been accepted (you should do this now).", false);
						customEmbed.AddField("2.", "A small evluation phase, where we will spend time introducing ourselves and welcoming you to the organization.", false);
						customEmbed.WithFooter("To enter RalraVia, type: !finished");
						await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());

						// The reviewers' notice goes to a text channel looked up by this fixed ID
						// in the member's guild.
						ulong applicationsID = 541978871931600946;
						SocketTextChannel channel = duser.Guild.GetTextChannel(applicationsID);

						var customEmbed2 = new EmbedBuilder();
						customEmbed2.WithColor(Color.LighterGrey);
						customEmbed2.WithThumbnailUrl("https://img.example/logo.png");
						customEmbed2.WithAuthor(duser.Username + " is pending acceptance to the organization.");
						customEmbed2.WithDescription("Please review their application at the link below.");
						customEmbed2.AddField("RalraVia Admin:", "https://robertsspaceindustries.com/orgs/RALRAVIA/admin/applications");
						// The notice mentions the Manager role so holders of that role are pinged
						// about the pending application.
						await channel.SendMessageAsync(managerrole.Mention, false, customEmbed2.Build());

						// Adding setup-intern here means finished takes its Intern branch, even
						// for members who came through contractor or friendly, because finished
						// checks setup-intern before setup-contractor.
						var setuprole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
						await duser.AddRoleAsync(setuprole);
						return;
					}

					// Reached only when the page lacks the organization name. Members already on
					// the intern path get the same prompt, with item 1 marked as still pending,
					// and the same reviewer notice.
					if(!doc.DocumentNode.InnerHtml.Contains("RalraVia") && duser.Roles.Contains(internrole))
					{
						var customEmbed = new EmbedBuilder();
						customEmbed.WithColor(Color.LighterGrey);
						customEmbed.WithThumbnailUrl("https://img.example/logo.png");
						customEmbed.WithAuthor("STEP 3 : Evaluation");
						customEmbed.WithDescription("We are excited to have you in RalraVia! To join us, we require two things:");
						customEmbed.AddField("1.", "That your main organization is set to RalraVia after you have been accepted (still  pending).", false);
						customEmbed.AddField("2.", "A small evluation phase, where we will spend time introducing ourselves and welcoming you to the organization.", false);
						customEmbed.WithFooter("To enter RalraVia, type: !finished");
						await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());

						ulong applicationsID = 541978871931600946;
						SocketTextChannel channel = duser.Guild.GetTextChannel(applicationsID);

						var customEmbed2 = new EmbedBuilder();
						customEmbed2.WithColor(Color.LighterGrey);
						customEmbed2.WithThumbnailUrl("https://img.example/logo.png");
						customEmbed2.WithAuthor(duser.Username + " is pending acceptance to the organization.");
						customEmbed2.WithDescription("Please review their application at the link below.");
						customEmbed2.AddField("RalraVia Admin:", "https://robertsspaceindustries.com/orgs/RALRAVIA/admin/applications");
						await channel.SendMessageAsync(managerrole.Mention, false, customEmbed2.Build());

						var setuprole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
						await duser.AddRoleAsync(setuprole);
						return;
					}

					// Contractor-path members whose page lacks the organization name end up here.
					// They are given setup-contractor again and told to run finished.
					if(duser.Roles.Contains(contractorrole))
					{
						var customEmbed = new EmbedBuilder();
						customEmbed.WithColor(Color.LighterGrey);
						customEmbed.WithThumbnailUrl("https://img.example/logo.png");
						customEmbed.WithAuthor("Complete");
						customEmbed.WithDescription("Thank you. The bot is now completed. To finish and enter the organization type the following command: !finished");
						await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());

						var setuprole = (from r in duser.Guild.Roles where r.Name == "setup-contractor" select r).FirstOrDefault();
						await duser.AddRoleAsync(setuprole);
					}
					// Ends the first branch whatever matched. A Newbie with none of the setup
					// roles whose page lacks the organization name therefore gets no reply.
					return;
				}

			}


			// The verification branch performs the same save and page lookup, but success only
			// confirms the handle: no roles change and no one else is notified.
			if(duser.Roles.Contains(role) && duser.Roles.Contains(varifyrole))
			{
				using var con = new SqlConnection(Settings.ConnectionString);
				string query = "UPDATE DiscordMembers SET spectrumHandle = @spectrumHandle WHERE discordID=@discordID";
				using (SqlCommand myCommand = new SqlCommand(query, con))
				{
					myCommand.Parameters.Add(new SqlParameter("@spectrumHandle", (object)handle ?? DBNull.Value));
					myCommand.Parameters.Add(new SqlParameter("@discordID", (long)duser.Id));
					con.Open();
					myCommand.ExecuteNonQuery();
					con.Close();

					var url = Settings.RsiSite + "citizens/" + Uri.EscapeDataString(handle ?? string.Empty);
			 
					var web = new HtmlWeb();
					var doc = web.Load(url);

					if (doc.DocumentNode.InnerHtml.Contains("404 - Roberts Space Industries"))
					{
						await ReplyAsync("There was an error with your handle, please make sure that you have the correct handle and try again. https://img.example/handle-help.png");
						return;
					}

					var customEmbed = new EmbedBuilder();
					customEmbed.WithColor(Color.LighterGrey);
					customEmbed.WithThumbnailUrl("https://img.example/logo.png");
					customEmbed.WithAuthor("Finished");
					customEmbed.AddField("You are now verified!", "This only ever has to be done once, or if you change your spectrum handle name it must be done again. RalraVia looks forward to working closely with you in the future. It is now safe to leave the discord channel. If you wish to stay, please contact someone online.");

					await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());
					return;
				}
				
			}

			// Reached only by members without Newbie, because each branch above returns on every
			// path.
			await ReplyAsync("This is only performed during setup.");
			} catch(Exception ee){Feedback.Error(ee.ToString());}

		}

		/// <summary>
		/// Promotes a member out of setup based on the setup role left by the path commands or by
		/// handle. setup-intern wins over setup-contractor when both are held.
		/// </summary>
		[Command("finished")]
		public async Task Finished()
		{	
			// Holds the text of a role-removal exception so it can be reported after the catch.
			string error = null;
			var duser = Context.User as SocketGuildUser;

			var newbierole = (from r in duser.Guild.Roles where r.Name == "Newbie" select r).FirstOrDefault();

			var internrole = (from r in duser.Guild.Roles where r.Name == "setup-intern" select r).FirstOrDefault();
			var contractorrole = (from r in duser.Guild.Roles where r.Name == "setup-contractor" select r).FirstOrDefault();

			var realinternrole = (from r in duser.Guild.Roles where r.Name == "Intern" select r).FirstOrDefault();
			var realcontractorrole = (from r in duser.Guild.Roles where r.Name == "Contractor" select r).FirstOrDefault();

			var ralraviarole = (from r in duser.Guild.Roles where r.Name == "RalraVia" select r).FirstOrDefault();

			if(duser.Roles.Contains(newbierole))
			{
				if(duser.Roles.Contains(internrole))
				{
					using var con2 = new SqlConnection(Settings.ConnectionString);
					string query = "UPDATE DiscordMembers SET datepromoted=@datepromoted, datestepincrease=@datestepincrease, rank=@rank, step=@step, nummissions=@nummissions, numlead=@numlead, ledger=@ledger WHERE discordID=@discordID";

					using (SqlCommand myCommand = new SqlCommand(query, con2))
					{
						// Resets the member's record for the Intern rank. Both dates take the
						// current local time as a culture-formatted string, and step, mission
						// count, lead count and ledger all start at zero.
						int startNum = 0;
						myCommand.Parameters.Add(new SqlParameter("@datepromoted", System.DateTime.Now.ToString()));
						myCommand.Parameters.Add(new SqlParameter("@datestepincrease", System.DateTime.Now.ToString()));
						myCommand.Parameters.Add(new SqlParameter("@rank", "Intern"));
						myCommand.Parameters.Add(new SqlParameter("@step", startNum));
						myCommand.Parameters.Add(new SqlParameter("@nummissions", startNum));
						myCommand.Parameters.Add(new SqlParameter("@numlead", startNum));
						myCommand.Parameters.Add(new SqlParameter("@ledger", startNum));
						myCommand.Parameters.Add(new SqlParameter("@discordID", (long)Context.User.Id));

						// The database write must succeed before any role changes. On failure the
						// member sees the error and keeps all setup roles, so finished can simply
						// be run again.
						try {
							con2.Open();
							myCommand.ExecuteNonQuery();
							con2.Close();
						} catch (Exception err) {
							string errs = err.ToString();
							// Discord rejects messages over 2000 characters, so the exception text
							// is cut. For example, a 3500-character trace is sent as its first
							// 2000 characters.
							errs = errs.Substring(0, Math.Min(errs.Length, 2000));
							await ReplyAsync(errs);
							return;
						}
					}

					// failed records whether role removal threw. The error is shown, but promotion
					// still continues, so a member can end up holding both the old and the new
					// roles.
					int failed = 0;
					try
					{
						await duser.RemoveRoleAsync(internrole);
						await duser.RemoveRoleAsync(contractorrole);
						await duser.RemoveRoleAsync(newbierole);
					} catch (Exception e){error = e.ToString(); failed = 1;}
					if(failed == 1)
					{
						
						string errs = error;
						errs = errs.Substring(0, Math.Min(errs.Length, 2000));
						await ReplyAsync(errs);
					}
					

					// Intern status means the Intern role plus the organization role, and the
					// welcome post below pings that organization role.
					await duser.AddRoleAsync(realinternrole);
					await duser.AddRoleAsync(ralraviarole);

					// The announcement goes to a text channel looked up by this fixed ID in the
					// member's guild.
					ulong welcomeID = 555208198445989910;
					SocketTextChannel channel = duser.Guild.GetTextChannel(welcomeID);

					var customEmbed = new EmbedBuilder();
					customEmbed.WithColor(Color.LighterGrey);
					customEmbed.WithThumbnailUrl("https://img.example/logo.png");
					customEmbed.WithAuthor("Everybody welcome our newest intern!");
					customEmbed.WithDescription(duser.Username + " has joined RalraVia! Be sure to give them a warm welcome!");

					await channel.SendMessageAsync(ralraviarole.Mention, false, customEmbed.Build());
				
				} else if (duser.Roles.Contains(contractorrole))
				{
					// Contractors skip the database write entirely. Only their roles change, with
					// the same removal error reporting as the intern case.
					int failed = 0;
					try
					{
						await duser.RemoveRoleAsync(internrole);
						await duser.RemoveRoleAsync(contractorrole);
						await duser.RemoveRoleAsync(newbierole);
					} catch (Exception e){error = e.ToString(); failed = 1;}
					if(failed == 1)
					{
						
						string errs = error;
						errs = errs.Substring(0, Math.Min(errs.Length, 2000));
						await ReplyAsync(errs);
					}

					// Only the Contractor role is granted; the organization role is not added on
					// this path.
					await duser.AddRoleAsync(realcontractorrole);

					// This announcement goes to a different fixed channel ID from the intern
					// welcome.
					ulong welcomeID = 548293584466739212;
					SocketTextChannel channel = duser.Guild.GetTextChannel(welcomeID);

					var customEmbed = new EmbedBuilder();
					customEmbed.WithColor(Color.LighterGrey);
					customEmbed.WithThumbnailUrl("https://img.example/logo.png");
					customEmbed.WithAuthor("Everybody welcome our newest contractor!");
					customEmbed.WithDescription(duser.DisplayName + " has joined as a contractor, make him feel welcome!");

					// Unlike the intern announcement, this one mentions the new contractor rather
					// than a role.
					await channel.SendMessageAsync(duser.Mention, false, customEmbed.Build());
				} else {
					// A Newbie holding neither setup-intern nor setup-contractor, such as one on
					// the verify path, is told to go back to STEP 1.
					var customEmbed = new EmbedBuilder();
					customEmbed.WithColor(Color.LighterGrey);
					customEmbed.WithThumbnailUrl("https://img.example/logo.png");	
					customEmbed.WithAuthor("Uh - oh! Error!");
					customEmbed.WithDescription("It seems that we are having trouble finishing your setup. Please review and retry STEP 1 again. If the problem continues, please contact any of the online members.");

					await Context.Channel.SendMessageAsync(duser.Mention,false,customEmbed.Build());
				}

			} else {
				await ReplyAsync("This is only performed during setup.");
			}

		}

	}
}
