/*
 * Starts the bot. StartAsync builds the socket client and the command service, puts them and
 * CommandHandlingService into a DI container, registers the command modules, then logs in and
 * starts. Main then keeps the process alive, and both log streams go to Log.
 */
using System;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.Net.Rest;
using Discord.WebSocket;
using DiscordBot.Services;
using Microsoft.Extensions.DependencyInjection;

namespace HumanResources
{
    public class Program
    {
        public static async Task Main()
        {
            await StartAsync();
            await Task.Delay(-1);
        }

        // Creates the client and the commands from the settings, logs in and starts.
        public static async Task<DiscordSocketClient> StartAsync()
        {
            // GuildMembers together with AlwaysDownloadUsers caches every member, so user
            // parameters and roles resolve; MessageContent lets the bot read the '!' prefix. The
            // REST provider ignores the url it is given and always uses Settings.DiscordApi.
            var client = new DiscordSocketClient(new DiscordSocketConfig
            {
                GatewayIntents = GatewayIntents.Guilds | GatewayIntents.GuildMembers | GatewayIntents.GuildMessages | GatewayIntents.DirectMessages | GatewayIntents.MessageContent,
                AlwaysDownloadUsers = true,
                RestClientProvider = url => DefaultRestClientProvider.Create()(Settings.DiscordApi)
            });
            var commands = new CommandService();
            client.Log += Log;
            commands.Log += Log;

            var services = new ServiceCollection()
                .AddSingleton(client)
                .AddSingleton(commands)
                .AddSingleton<CommandHandlingService>()
                .BuildServiceProvider();
            await services.GetRequiredService<CommandHandlingService>().InitializeAsync();

            await client.LoginAsync(TokenType.Bot, Settings.Token);
            await client.StartAsync();
            return client;
        }

        private static Task Log(LogMessage message)
        {
            // LogSeverity counts down from Critical (0), so this branch takes only Critical and
            // Error.
            if (message.Severity <= LogSeverity.Error)
                Feedback.Error(message.ToString());
            else
                Feedback.Process(message.ToString());
            return Task.CompletedTask;
        }
    }
}
