using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BrasaTor.Data.Interfaces;
using BrasaTor.Data.Models;
using BrasaTor.Infrastructure;
using BrasaTor.Options;
using BrasaTor.Services.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Microsoft.Web.WebView2.Wpf;
using Xunit;
using ZaldaLin.Infrastructure;
using ZaldaLin.ToolWindows;

namespace BrasaTor.Tests
{
    /// <summary>
    /// Stands in for Visual Studio around the chat window: starts the Velvelin stand-in on a free
    /// loopback port and hands ThreadHelper a JoinableTaskContext.
    /// </summary>
    public sealed class ChatHost : IAsyncLifetime
    {
        public const string Key = "test-key";
        private WebApplication _server;

        public string Endpoint { get; private set; }

        public async Task InitializeAsync()
        {
            typeof(ThreadHelper).GetField("_joinableTaskContextCache", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new JoinableTaskContext());
            _server = VelvelinServer.Program.BuildApp(new[] { "--urls", "http://127.0.0.1:0", "--key", Key });
            await _server.StartAsync();
            Endpoint = _server.Urls.First() + "/v1/chat/completions";
        }

        public Task DisposeAsync() => _server.DisposeAsync().AsTask();

        /// <summary>
        /// Sets the options as the user would under Tools > Options > BrasaTor.
        /// </summary>
        public void Configure(string apiKey, string model = "velvelin-full")
        {
            AdvancedOptions.Instance.VelvelinModel = model;
            AdvancedOptions.Instance.ApiEndpoint = Endpoint;
            AdvancedOptions.Instance.ApiKey = apiKey;
        }

        /// <summary>
        /// Builds the view model as ChatWindowControl does, on a fresh chat.db, and opens it.
        /// </summary>
        internal async Task<(ChatWindowControlViewModel ViewModel, ServiceContainer Container)> OpenWindowAsync(
            RecordingRenderer renderer, Func<ServiceContainer, Task> seed = null)
        {
            TestEnvironment.UseFreshAppData();
            var container = await ServiceConfiguration.ConfigureServicesAsync();
            if (seed != null)
                await seed(container);
            var viewModel = new ChatWindowControlViewModel(
                container.GetService<IChatRepository>(),
                container.GetService<IMessageRepository>(),
                container.GetService<IAiService>(),
                renderer);
            await viewModel.InitializeAsync();
            return (viewModel, container);
        }
    }

    [CollectionDefinition("chat window")]
    public class ChatWindowCollection : ICollectionFixture<ChatHost> { }

    /// <summary>
    /// Plays the web page's part: keeps what each render was asked to show.
    /// </summary>
    internal sealed class RecordingRenderer : IContentRenderer
    {
        public List<List<(string Role, string Content)>> Renders { get; } = new List<List<(string Role, string Content)>>();
        public List<string> ErrorPages { get; } = new List<string>();

        public WebView2 WebView => null;
        public bool IsInitialized => true;
        public event EventHandler Initialized { add { } remove { } }

        public Task RenderContent(IEnumerable<Message> messages)
        {
            Renders.Add(messages.Select(m => (m.Role, m.Content)).ToList());
            return Task.CompletedTask;
        }

        public Task RenderErrorMessages(string errorMessage)
        {
            ErrorPages.Add(errorMessage);
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }
}
