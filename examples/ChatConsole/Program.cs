// Plays Visual Studio's part around the BrasaTor chat window so its jobs can be run from a
// console: the options page, the tool window's start and its controls. It is not part of the
// extension.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BrasaTor.Api;
using BrasaTor.Data.Interfaces;
using BrasaTor.Options;
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using ZaldaLin.Infrastructure;
using ZaldaLin.ToolWindows;

namespace BrasaTor.ChatConsole
{
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            // Outside Visual Studio no JoinableTaskContext exists. Setting ThreadHelper's private
            // cache field gives code that uses ThreadHelper a context, so this must run before the
            // options or services are touched. It breaks if the field is renamed.
            typeof(ThreadHelper).GetField("_joinableTaskContextCache", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new JoinableTaskContext());

            // Tools > Options > BrasaTor, then OK.
            var options = AdvancedOptions.Instance;
            // Arguments are read as flag/value pairs. A flag with no value at the end is ignored,
            // and an unknown flag skips its value too.
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--endpoint": options.ApiEndpoint = args[i + 1]; break;
                    case "--key": options.ApiKey = args[i + 1]; break;
                    case "--model": options.VelvelinModel = args[i + 1]; break;
                }
            }
            // Stands in for pressing OK, so the window reads the saved values.
            options.Save();

            // As ChatWindowControl does on Loaded.
            var container = await ServiceConfiguration.ConfigureServicesAsync();
            var renderer = new ConsoleRenderer();
            using var viewModel = new ChatWindowControlViewModel(
                container.GetService<IChatRepository>(),
                container.GetService<IMessageRepository>(),
                container.GetService<IAiService>(),
                renderer);
            // Holds the error that is shown. A line is printed only when an error appears after
            // none was shown, so later changes are not echoed while an error is still set.
            var errorLine = string.Empty;
            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(viewModel.ErrorMessage))
                    return;
                if (errorLine.Length == 0 && !string.IsNullOrEmpty(viewModel.ErrorMessage))
                    renderer.WriteLine($"error: {viewModel.ErrorMessage}");
                errorLine = viewModel.ErrorMessage ?? string.Empty;
            };
            await viewModel.InitializeAsync();

            string line;
            // End of input (null) ends the session the same way /quit does.
            while ((line = Console.ReadLine()) != null && line != "/quit")
            {
                // Splits on single spaces, so "/switch 2" gives the number in command[1]. A line
                // with no space is its own command[0].
                var command = line.Split(' ');
                switch (command[0])
                {
                    case "/new":
                        await PressAsync(viewModel.CreateNewChatCommand, null);
                        break;
                    case "/rename":
                        await PressAsync(viewModel.RenameChatCommand, viewModel.CurrentChat);
                        break;
                    case "/delete":
                        await PressAsync(viewModel.DeleteChatCommand, viewModel.CurrentChat);
                        break;
                    case "/chats":
                        // Numbers start at 1 to match /switch. The star marks the open chat.
                        foreach (var (chat, index) in viewModel.Chats.Select((c, i) => (c, i + 1)))
                            renderer.WriteLine($"{(chat == viewModel.CurrentChat ? "*" : " ")} {index}. {chat.Name}");
                        break;
                    case "/switch":
                        // A missing, non-numeric or out-of-range number leaves the open chat
                        // unchanged.
                        if (command.Length > 1 && int.TryParse(command[1], out var number) && number > 0 && number <= viewModel.Chats.Count)
                            viewModel.CurrentChat = viewModel.Chats[number - 1];
                        break;
                    default:
                        // Any other line is sent as a question, including unknown slash commands.
                        viewModel.InputMessageText = line;
                        await PressAsync(viewModel.SendMessageCommand, null);
                        break;
                }
                // Runs after every input, including ones that did nothing.
                renderer.EndLine();
            }
        }

        /// <summary>
        /// Does what a click on the window's button does: nothing while the button is disabled.
        /// </summary>
        private static async Task PressAsync(IAsyncRelayCommand command, object parameter)
        {
            if (command.CanExecute(parameter))
                await command.ExecuteAsync(parameter);
        }
    }
}
