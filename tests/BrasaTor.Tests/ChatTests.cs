using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BrasaTor.Api;
using BrasaTor.Data.Interfaces;
using BrasaTor.Data.Models;
using Xunit;

namespace BrasaTor.Tests
{
    /// <summary>
    /// Joins the collection that owns the single ChatHost, so every test here shares one server and
    /// the static AdvancedOptions.Instance. xUnit runs tests of one collection one after another,
    /// so one test's Configure cannot change another test's options mid-run.
    /// </summary>
    [Collection("chat window")]
    public class ChatTests
    {
        private readonly ChatHost _host;

        public ChatTests(ChatHost host)
        {
            _host = host;
        }

        [Fact]
        public async Task AskingAQuestionStreamsAndStoresTheReply()
        {
            // Options are set before the window opens, since the services read them from
            // AdvancedOptions.Instance.
            _host.Configure(ChatHost.Key);
            var renderer = new RecordingRenderer();
            var (viewModel, container) = await _host.OpenWindowAsync(renderer);
            using var _ = viewModel;
            const string question = "How do I switch to the main thread in a Visual Studio extension?";

            viewModel.InputMessageText = question;
            await viewModel.SendMessageCommand.ExecuteAsync(null);

            var reply = $"velvelin-full heard: {question} ";
            // The test expects a long first question to become the chat name cut to its first 47
            // characters plus "...".
            Assert.Equal(question.Substring(0, 47) + "...", viewModel.CurrentChat.Name);
            Assert.Equal(new[] { question, reply }, viewModel.Messages.Select(m => m.Content));
            Assert.Empty(viewModel.InputMessageText);
            // Renders holding two messages are the ones taken while the reply grows. The first has
            // an empty assistant message. After the chunks "velvelin-full ", "heard: " and "How "
            // the reply reads "velvelin-full heard: How ", and the last render holds the whole
            // reply.
            var growing = renderer.Renders.Where(r => r.Count == 2).Select(r => r[1].Content).ToList();
            Assert.Equal("", growing.First());
            Assert.Contains("velvelin-full heard: How ", growing);
            Assert.Equal(reply, growing.Last());

            // Reads back from the repository, not the view model, to show that both messages and
            // the new chat name were stored.
            var stored = await container.GetService<IMessageRepository>().GetByChatIdAsync(viewModel.CurrentChat.Id);
            Assert.Equal(new[] { ("user", question), ("assistant", reply) }, stored.Select(m => (m.Role, m.Content)));
            Assert.Equal(viewModel.CurrentChat.Name, (await container.GetService<IChatRepository>().GetByIdAsync(viewModel.CurrentChat.Id)).Name);
        }

        [Fact]
        public async Task AWrongKeyShowsTheAuthenticationErrorAndDropsTheMessages()
        {
            _host.Configure("wrong-key");
            var earlier = new[] { ("user", "Earlier question"), ("assistant", "Earlier reply") };
            // The seed runs after the container is built but before the view model exists, so the
            // earlier chat is already there when the window opens.
            var (viewModel, container) = await _host.OpenWindowAsync(new RecordingRenderer(), async c =>
            {
                var chat = await c.GetService<IChatRepository>().CreateAsync("Earlier");
                foreach (var (role, content) in earlier)
                    await c.GetService<IMessageRepository>().AddAsync(chat.Id, Message.CreateNew(role, content, chat.Id));
            });
            using var _ = viewModel;
            var errors = new List<string>();
            // Every change to ErrorMessage is kept, so the test can see both the error being set
            // and its later clearing.
            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(viewModel.ErrorMessage))
                    errors.Add(viewModel.ErrorMessage);
            };

            viewModel.InputMessageText = "Hello?";
            await viewModel.SendMessageCommand.ExecuteAsync(null);

            // The first non-empty value must be the authentication message, and the last change
            // must leave the error empty again.
            Assert.StartsWith("Authentication failed. Please check your API key", errors.First(e => !string.IsNullOrEmpty(e)));
            Assert.Empty(errors.Last());
            // The unanswered "Hello?" must be gone from both the view and the store, leaving only
            // the seeded pair.
            Assert.Equal(earlier, viewModel.Messages.Select(m => (m.Role, m.Content)));
            var stored = await container.GetService<IMessageRepository>().GetByChatIdAsync(viewModel.CurrentChat.Id);
            Assert.Equal(earlier, stored.Select(m => (m.Role, m.Content)));

            // In a new chat the first question renames the chat first.
            await viewModel.CreateNewChatCommand.ExecuteAsync(null);
            viewModel.InputMessageText = "Hello again?";
            await viewModel.SendMessageCommand.ExecuteAsync(null);
            Assert.Empty(viewModel.Messages);
        }

        [Fact]
        public async Task WithoutAKeyTheWindowAsksForConfiguration()
        {
            // An empty key stands for a user who has not filled in the options yet.
            _host.Configure("");
            var renderer = new RecordingRenderer();
            var (viewModel, _) = await _host.OpenWindowAsync(renderer);
            using var _ = viewModel;

            Assert.False(viewModel.IsAiServiceConfigured);
            Assert.Contains("Configuration Required", renderer.ErrorPages.Last());
            Assert.Empty(viewModel.Chats);
        }

        [Fact]
        public async Task ServiceSendsTheModelAndNonEmptyMessagesAndStreamsTheReply()
        {
            _host.Configure(ChatHost.Key, "velvelin-lite");
            var service = new BrasaTorService();

            var pieces = new List<string>();
            // GetResponseAsync is awaited for the sequence first, and the sequence is then
            // enumerated piece by piece.
            await foreach (var piece in await service.GetResponseAsync(new[]
            {
                Message.CreateNew("user", "Hi there", 1), Message.CreateNew("assistant", "", 1)
            }))
            {
                pieces.Add(piece);
            }
            // Each piece is one chunk's word with its trailing space, starting with the model name
            // that was asked for.
            Assert.Equal(new[] { "velvelin-lite ", "heard: ", "Hi ", "there " }, pieces);

            // Only an empty message: nothing is left to send, and the server refuses the empty list.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(
                () => service.GetResponseAsync(new[] { Message.CreateNew("assistant", "", 1) }));
            // The failure comes from GetResponseAsync itself, before any piece is read.
            Assert.Contains("400", refused.Message);
        }
    }
}
