using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Discord.WebSocket;
using StandIn;
using Xunit;

namespace HumanResources.Tests
{
    // Starts the stand-ins (Discord, the RSI site, SQL Server with a fresh database) and the bot through its
    // own start, pointed at them, and waits until the bot has its guild.
    public sealed class BotFixture : IDisposable
    {
        public readonly StandInHost StandIn = StandInHost.StartForTests();

        public BotFixture()
        {
            StandIn.Log = _ => { };
            HumanResources.Settings.DiscordApi = StandIn.DiscordApi;
            HumanResources.Settings.RsiSite = StandIn.RsiSite;
            HumanResources.Settings.ConnectionString = StandIn.ConnectionString;
            DiscordSocketClient client = Program.StartAsync().GetAwaiter().GetResult();
            Assert.True(StandIn.WaitForBot(30000), "the bot did not identify");
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!client.Guilds.Any(g => g.HasAllMembers) && DateTime.UtcNow < end)
                System.Threading.Thread.Sleep(50);
        }

        public void Dispose() => StandIn.Dispose();
    }

    [CollectionDefinition("bot")]
    public class BotCollection : ICollectionFixture<BotFixture> { }

    // Tests act as members do: a message in the guild, then what the bot posted, the roles and the stored rows.
    [Collection("bot")]
    public abstract class BotTest
    {
        protected const string Denied = "You do not have the permissions to use this command.";
        protected const string Done = "Task Complete";
        protected readonly StandInHost Discord;

        protected BotTest(BotFixture bot) { Discord = bot.StandIn; }

        // Posts "NAME: TEXT" and returns the first bot message after it that shows the text.
        protected BotMessage Say(string line, string shows) => Say(line, m => m.ToString().Contains(shows));

        protected BotMessage Say(string line, Func<BotMessage, bool> match)
        {
            int mark = Discord.Mark;
            Discord.Post(line);
            return Discord.WaitFor(match, mark);
        }

        // Posts "NAME: TEXT" and returns all the bot posted up to the message that shows the text.
        protected string SayUntil(string line, string last)
        {
            int mark = Discord.Mark;
            var end = Say(line, last);
            return string.Join("\n", Discord.Messages(mark).Where(m => m.Index <= end.Index));
        }

        protected long Id(string member) => (long)Discord.IdOf(member);

        // A query to the stand-in's SQL Server, values as @p0, @p1, ...
        protected object Sql(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(Discord.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        protected object Stored(string member, string column) =>
            Sql($"SELECT {column} FROM DiscordMembers WHERE discordID=@p0", Id(member));

        // For what the bot writes after its answer: waits until the stored value is the expected one.
        protected void AssertStored(object expected, string member, string column)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!expected.Equals(Stored(member, column)) && DateTime.UtcNow < end)
                System.Threading.Thread.Sleep(50);
            Assert.Equal(expected, Stored(member, column));
        }

        // Adds the member through the bot when not stored yet.
        protected void Add(string member)
        {
            if ((int)Sql("SELECT COUNT(*) FROM DiscordMembers WHERE discordID=@p0", Id(member)) == 0)
                Say($"manager: !add @{member}", "Added");
        }

        // Stores the member anew with a rank, a handle and a promotion date so many days ago, through the bot's commands.
        protected void Record(string member, string rank, double daysSincePromotion, string handle = null)
        {
            Sql("DELETE FROM DiscordMembers WHERE discordID=@p0", Id(member));
            Add(member);
            Say($"manager: !update rank @{member} \"{rank}\"", Done);
            Say($"manager: !update datepromoted @{member} {DateTime.Now.AddDays(-daysSincePromotion):s}", Done);
            Say($"manager: !update datestepincrease @{member} {DateTime.Now.AddDays(-daysSincePromotion):s}", Done);
            Say($"manager: !update spectrumhandle @{member} {handle ?? member}", Done);
        }
    }
}
