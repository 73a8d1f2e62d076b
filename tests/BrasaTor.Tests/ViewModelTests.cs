/*
 * Drives the chat window's view model through the ChatHost shared by the "chat window" collection.
 * Each test opens a window with a RecordingRenderer, and may seed two chats through the
 * container's repositories first. It then acts through the view model's properties and commands.
 * Results are checked on the view model, on the renderer's records, and directly in the
 * repositories of the returned container.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BrasaTor.Data.Interfaces;
using BrasaTor.Data.Models;
using BrasaTor.Options;
using Xunit;

namespace BrasaTor.Tests
{
    [Collection("chat window")]
    public class ViewModelTests
    {
        private readonly ChatHost _host;

        public ViewModelTests(ChatHost host)
        {
            _host = host;
            // xUnit builds a new instance for each test, so this resets the process-wide key to
            // ChatHost.Key even if an earlier test left it changed.
            host.Configure(ChatHost.Key);
        }

        /// <summary>
        /// Stores an older chat "Old" and a newer chat "New", each with one message.
        /// </summary>
        private static async Task SeedAsync(BrasaTor.Infrastructure.ServiceContainer container)
        {
            var chats = container.GetService<IChatRepository>();
            var messages = container.GetService<IMessageRepository>();
            var old = await chats.CreateAsync("Old");
            await messages.AddAsync(old.Id, Message.CreateNew("user", "old question", old.Id));
            // The pause keeps the two creations apart in time, so the newest-first order asserted
            // in the tests has a clear winner.
            await Task.Delay(20);
            var recent = await chats.CreateAsync("New");
            await messages.AddAsync(recent.Id, Message.CreateNew("user", "new question", recent.Id));
        }

        [Fact]
        public async Task OpeningListsStoredChatsNewestFirstOrCreatesOne()
        {
            var renderer = new RecordingRenderer();
            var (viewModel, _) = await _host.OpenWindowAsync(renderer, SeedAsync);
            using (viewModel)
            {
                Assert.Equal(new[] { "New", "Old" }, viewModel.Chats.Select(c => c.Name));
                Assert.Equal("New", viewModel.CurrentChat.Name);
                Assert.Equal(new[] { "new question" }, viewModel.Messages.Select(m => m.Content));
                // The last recorded render must hold exactly one (role, content) pair, the opened
                // chat's only message.
                Assert.Equal(("user", "new question"), renderer.Renders.Last().Single());
            }

            // With nothing seeded, opening must store a chat named "Chat" and make it current, so
            // the repository then holds exactly one chat.
            var (empty, container) = await _host.OpenWindowAsync(new RecordingRenderer());
            using (empty)
            {
                var stored = (await container.GetService<IChatRepository>().GetAllAsync()).Single();
                Assert.Equal("Chat", stored.Name);
                Assert.Equal(stored.Id, empty.CurrentChat.Id);
            }
        }

        [Fact]
        public async Task NewChatIsStoredAndBecomesCurrent()
        {
            var (viewModel, container) = await _host.OpenWindowAsync(new RecordingRenderer(), SeedAsync);
            using var _ = viewModel;

            // The command takes no parameter; the new chat must end up stored, listed and current,
            // with an empty message list.
            await viewModel.CreateNewChatCommand.ExecuteAsync(null);

            Assert.Equal("Chat", viewModel.CurrentChat.Name);
            Assert.Contains(viewModel.CurrentChat, viewModel.Chats);
            Assert.Empty(viewModel.Messages);
            Assert.Equal("Chat", (await container.GetService<IChatRepository>().GetByIdAsync(viewModel.CurrentChat.Id)).Name);
        }

        [Fact]
        public async Task SwitchingChatLoadsAndRendersItsMessages()
        {
            var renderer = new RecordingRenderer();
            var (viewModel, _) = await _host.OpenWindowAsync(renderer, SeedAsync);
            using var _ = viewModel;

            // The asserts follow the assignment with no await, so the setter must leave the
            // messages loaded and rendered by the time it returns.
            viewModel.CurrentChat = viewModel.Chats.Single(c => c.Name == "Old");

            Assert.Equal(new[] { "old question" }, viewModel.Messages.Select(m => m.Content));
            Assert.Equal(("user", "old question"), renderer.Renders.Last().Single());
        }

        [Fact]
        public async Task RenamingGivesTheChatADatedNameAndStoresIt()
        {
            var (viewModel, container) = await _host.OpenWindowAsync(new RecordingRenderer(), SeedAsync);
            using var _ = viewModel;
            var chat = viewModel.CurrentChat;

            await viewModel.RenameChatCommand.ExecuteAsync(chat);

            // The expected name is "Chat", a space, then a four-digit year, month and day, then
            // hours and minutes.
            Assert.Matches(new Regex(@"^Chat \d{4}-\d{2}-\d{2} \d{2}:\d{2}$"), chat.Name);
            Assert.Equal(chat.Name, (await container.GetService<IChatRepository>().GetByIdAsync(chat.Id)).Name);
        }

        [Fact]
        public async Task DeletingRemovesTheChatAndItsMessages()
        {
            var (viewModel, container) = await _host.OpenWindowAsync(new RecordingRenderer(), SeedAsync);
            using var _ = viewModel;
            var chat = viewModel.CurrentChat;

            // The deleted chat is the current one ("New"), so the view model must also clear its
            // messages.
            await viewModel.DeleteChatCommand.ExecuteAsync(chat);

            Assert.DoesNotContain(chat, viewModel.Chats);
            Assert.Empty(viewModel.Messages);
            Assert.Null(await container.GetService<IChatRepository>().GetByIdAsync(chat.Id));
            Assert.Empty(await container.GetService<IMessageRepository>().GetByChatIdAsync(chat.Id));
            Assert.Equal(new[] { "Old" }, (await container.GetService<IChatRepository>().GetAllAsync()).Select(c => c.Name));

            // A question after deleting the open chat goes to a new stored chat, busy until its reply is in.
            var idleWith = new List<int>();
            viewModel.PropertyChanged += (s, e) =>
            {
                // Records the message count each time IsBusy turns false; the expected [2] means
                // it drops exactly once, with the question and its reply both in Messages.
                if (e.PropertyName == nameof(viewModel.IsBusy) && !viewModel.IsBusy)
                    idleWith.Add(viewModel.Messages.Count);
            };
            viewModel.InputMessageText = "After delete";
            await viewModel.SendMessageCommand.ExecuteAsync(null);

            Assert.Equal(new[] { 2 }, idleWith);
            Assert.Empty(await container.GetService<IMessageRepository>().GetByChatIdAsync(chat.Id));
            // The new chat takes its name from the question's text.
            Assert.Equal("After delete", (await container.GetService<IChatRepository>().GetByIdAsync(viewModel.CurrentChat.Id)).Name);
        }

        [Fact]
        public async Task ChangingTheKeyReloadsTheWindow()
        {
            var renderer = new RecordingRenderer();
            var (viewModel, _) = await _host.OpenWindowAsync(renderer, SeedAsync);
            using var _ = viewModel;

            // A whitespace key counts as unconfigured, so the chat list empties and the renderer
            // gets a "Configuration Required" page.
            AdvancedOptions.Instance.ApiKey = " ";
            Assert.False(viewModel.IsAiServiceConfigured);
            Assert.Empty(viewModel.Chats);
            Assert.Contains("Configuration Required", renderer.ErrorPages.Last());

            // Restoring the key alone reloads the chats and the current chat's messages, without
            // opening a new window.
            AdvancedOptions.Instance.ApiKey = ChatHost.Key;
            Assert.True(viewModel.IsAiServiceConfigured);
            Assert.Equal(new[] { "New", "Old" }, viewModel.Chats.Select(c => c.Name));
            Assert.Equal(new[] { "new question" }, viewModel.Messages.Select(m => m.Content));
        }
    }
}
