/*
 * Checks ServiceContainer and the wiring that ServiceConfiguration.ConfigureServicesAsync sets up
 * for the chat window. It covers which implementation answers each interface, which instances are
 * shared, and how the container builds a type from constructor parameters that are registered.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrasaTor.Api;
using BrasaTor.Data.Interfaces;
using BrasaTor.Infrastructure;
using BrasaTor.Markdown;
using BrasaTor.Markdown.Parsers;
using Xunit;
using ZaldaLin.Infrastructure;

namespace BrasaTor.Tests
{
    public class ServiceConfigurationTests
    {
        [Fact]
        public async Task JoinsTheServicesTheWindowNeeds()
        {
            // A fresh application-data folder gives the configuration a new database.
            TestEnvironment.UseFreshAppData();
            var container = await ServiceConfiguration.ConfigureServicesAsync();

            // A single object serves as both the chat and the message repository.
            Assert.Same(container.GetService<IChatRepository>(), container.GetService<IMessageRepository>());
            Assert.IsType<BrasaTorService>(container.GetService<IAiService>());
            Assert.IsType<MarkdigMarkdownParser>(container.GetService<IMarkdownHandler>());
            Assert.Same(container.GetService<IMarkdownHandler>(), container.GetService<IMarkdownHandler>());
        }

        [Fact]
        public void ContainerBuildsFromRegisteredConstructorParameters()
        {
            var container = new ServiceContainer();
            container.AddTransient<MarkdownParserManager>();
            // MarkdownParserManager needs a parser list that is not registered yet, so none of its
            // constructors can be filled.
            var missing = Assert.Throws<InvalidOperationException>(() => container.GetService<MarkdownParserManager>());
            Assert.Contains("No suitable constructor found for type MarkdownParserManager", missing.Message);
            Assert.Contains("IChatRepository is not registered",
                Assert.Throws<InvalidOperationException>(() => container.GetService<IChatRepository>()).Message);

            // Registering the list as a singleton makes the manager's constructor satisfiable.
            container.AddSingleton<IEnumerable<IMarkdownNodeParser>>(_ => new IMarkdownNodeParser[] { new HeaderParser() });
            var first = container.GetService<MarkdownParserManager>();

            // A transient registration yields a new manager on each call, while the singleton list
            // stays the same object.
            Assert.NotSame(first, container.GetService<MarkdownParserManager>());
            Assert.Same(container.GetService<IEnumerable<IMarkdownNodeParser>>(), container.GetService<IEnumerable<IMarkdownNodeParser>>());
            Assert.Equal("<h1>Title</h1>", first.TransformMarkdown("# Title"));
        }
    }
}
