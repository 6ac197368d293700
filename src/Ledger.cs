/*
 * Adds the ledger command group. Add and subtract both go through Change with a signed amount,
 * balance reads the column back, and each command first checks the caller's roles through Allowed.
 * Exceptions are caught and reported through Feedback.Error, and in that case the caller gets no
 * reply.
 */
using Discord.Commands;
using Discord.WebSocket;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace HumanResources
{
    //!ledger commands: a member's stored ledger, in UEC
    [Group("ledger")]
    public class Ledger : ModuleBase
    {
        /// <summary>
        /// Callers need Manager, Director, Partner or Human Resources. A member whose ledger is
        /// still empty starts from 0.
        /// </summary>
        [Command("add")]
        public Task Add(SocketGuildUser duser, int amount) => Change(duser, amount);

        [Command("subtract")]
        public Task Subtract(SocketGuildUser duser, int amount) => Change(duser, -amount);

        [Command("balance")]
        public async Task Balance(SocketGuildUser duser)
        {
            try
            {
                if (Allowed())
                {
                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                    // ISNULL gives 0 for a NULL ledger. A member with no row yields no row, so
                    // ExecuteScalar returns null and the reply shows an empty balance.
                    using (SqlCommand newcmd = new SqlCommand("SELECT ISNULL(ledger, 0) FROM DiscordMembers WHERE discordID=@discordID", myConnection))
                    {
                        newcmd.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                        myConnection.Open();
                        var ledger = newcmd.ExecuteScalar();
                        // Closing here releases the connection before the reply's network call,
                        // rather than at the end of the method.
                        myConnection.Close();
                        await ReplyAsync($"{duser.Username}'s ledger balance: {ledger} UEC");
                    }
                }
                else
                {
                    await ReplyAsync("You do not have the permissions to use this command.");
                }
            }
            catch (Exception ex)
            {
                Feedback.Error(ex.ToString());
            }
        }

        async Task Change(SocketGuildUser duser, int amount)
        {
            try
            {
                if (Allowed())
                {
                    using SqlConnection myConnection = new SqlConnection(Settings.ConnectionString);
                    // The addition happens in a single UPDATE inside the database, so no value is
                    // read into C# first; with ledger NULL, adding 100 stores 100.
                    using (SqlCommand newcmd = new SqlCommand("UPDATE DiscordMembers SET ledger=ISNULL(ledger, 0) + @amount WHERE discordID=@discordID", myConnection))
                    {
                        newcmd.Parameters.AddWithValue("@amount", amount);
                        newcmd.Parameters.AddWithValue("@discordID", Convert.ToInt64(duser.Id));
                        myConnection.Open();
                        newcmd.ExecuteNonQuery();
                        myConnection.Close();
                    }
                    await ReplyAsync(":octagonal_sign: Task Complete :octagonal_sign: ");
                }
                else
                {
                    await ReplyAsync("You do not have the permissions to use this command.");
                }
            }
            catch (Exception ex)
            {
                Feedback.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Checks the caller, not the target member, and role names must match exactly. In a DM the
        /// cast gives null and Roles throws, which the callers' catch blocks report.
        /// </summary>
        bool Allowed()
        {
            var user = Context.User as SocketGuildUser;
            return user.Roles.Any(x => x.Name == "Manager" || x.Name == "Director" || x.Name == "Partner" || x.Name == "Human Resources");
        }
    }
}
