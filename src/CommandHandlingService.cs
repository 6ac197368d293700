/*
 * Feeds incoming messages to the command modules that InitializeAsync finds in this assembly, and
 * Program builds this service and initializes it before logging in. Human messages from guild
 * members are logged to the database by LogChat before command parsing. Command failures other
 * than unknown commands are posted back to the channel.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading.Tasks;
using Discord.Commands;
using Discord.WebSocket;
using HumanResources;

namespace DiscordBot.Services
{
    // Hands each member's message to the commands, and records it in the chat log first.
    public class CommandHandlingService
    {
        private readonly DiscordSocketClient _client;
        private readonly CommandService _commands;
        private readonly IServiceProvider _services;

        public CommandHandlingService(DiscordSocketClient client, CommandService commands, IServiceProvider services)
        {
            _client = client;
            _commands = commands;
            _services = services;
            _client.MessageReceived += MessageReceivedAsync;
        }

        public Task InitializeAsync() => _commands.AddModulesAsync(Assembly.GetExecutingAssembly(), _services);

        private async Task MessageReceivedAsync(SocketMessage rawMessage)
        {
            // Bots, including this bot's own replies, are skipped, so they are neither logged nor
            // able to trigger commands.
            if (!(rawMessage is SocketUserMessage message) || message.Author.IsBot) return;

            if (message.Author is SocketGuildUser member)
                LogChat(member);

            int argPos = 0;
            // On a match argPos becomes 1, so '!ledger balance @x' is parsed starting from
            // 'ledger'.
            if (!message.HasCharPrefix('!', ref argPos)) return;

            var context = new SocketCommandContext(_client, message);
            var result = await _commands.ExecuteAsync(context, argPos, _services);
            // Unknown commands stay silent, so ordinary chat that happens to start with '!' gets
            // no reply.
            if (!result.IsSuccess && result.Error != CommandError.UnknownCommand)
                await context.Channel.SendMessageAsync(result.ErrorReason);
        }

        private static void LogChat(SocketGuildUser member)
        {
            try
            {
                using (var connection = new SqlConnection(Settings.ConnectionString))
                using (var insert = new SqlCommand("INSERT INTO chatFreqLog (discordID, time) VALUES (@discordID, @time)", connection))
                using (var update = new SqlCommand("UPDATE DiscordMembers SET lastTalked=@lastTalked WHERE discordID=@discordID", connection))
                {
                    // Convert.ToInt64 throws for an id above long.MaxValue, and the catch below
                    // reports it.
                    insert.Parameters.AddWithValue("@discordID", Convert.ToInt64(member.Id));
                    insert.Parameters.AddWithValue("@time", DateTime.Now);
                    update.Parameters.AddWithValue("@discordID", Convert.ToInt64(member.Id));
                    update.Parameters.AddWithValue("@lastTalked", DateTime.Now);
                    connection.Open();
                    insert.ExecuteNonQuery();
                    update.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Failures are reported and swallowed, so a database problem never stops the
                // message from being handled as a command.
                Feedback.Error(ex.ToString());
            }
        }
    }
}
