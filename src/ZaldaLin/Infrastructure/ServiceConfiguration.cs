/*
 * Builds the service container for the chat window. One history storage object is registered under
 * both repository interfaces, and the renderer, AI service and view model are added as transients.
 * A Markdown parser is added as a singleton, and the synchronous wrapper blocks on the async
 * builder.
 */
using System;
using System.Threading.Tasks;
using BrasaTor.Api;
using BrasaTor.Data;
using BrasaTor.Data.Interfaces;
using BrasaTor.Infrastructure;
using BrasaTor.Markdown;
using BrasaTor.Services.Interfaces;
using BrasaTor.Utils;
using ZaldaLin.ToolWindows;

namespace ZaldaLin.Infrastructure
{
    public static class ServiceConfiguration
    {
        /// <summary>
        /// Nothing here is awaited, so the returned task is already complete when the method
        /// returns.
        /// </summary>
        public static async Task<ServiceContainer> ConfigureServicesAsync()
        {
            try
            {
                var container = new ServiceContainer();

                // Database services
                var storage = new SqlHistoryStorage();
                // Both factories return the same captured instance, so chat and message data go
                // through one storage object.
                container.AddSingleton<IChatRepository>(_ => storage);
                container.AddSingleton<IMessageRepository>(_ => storage);

                // UI services
                container.AddTransient<IContentRenderer, WebViewWrapper>();
                container.AddTransient<IAiService, BrasaTorService>();
                container.AddTransient<ChatWindowControlViewModel>();

                // Markdown renderer - singleton for performance
                container.AddSingleton<IMarkdownHandler>(_ => new MarkdigMarkdownParser());

                return container;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to initialize BrasaTor services. Please try restarting Visual Studio.", ex);
            }
        }

        // Keep synchronous method for compatibility
        public static ServiceContainer ConfigureServices()
        {
            try
            {
                // A failure arrives wrapped twice, as an InvalidOperationException whose inner
                // exception is the one thrown by ConfigureServicesAsync.
                return ConfigureServicesAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to initialize BrasaTor services. Please try restarting Visual Studio.", ex);
            }
        }
    }
}
