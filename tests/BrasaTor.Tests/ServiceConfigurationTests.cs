using System.Threading.Tasks;
using BrasaTor.Api;
using BrasaTor.Data.Interfaces;
using BrasaTor.Markdown;
using Xunit;
using ZaldaLin.Infrastructure;

namespace BrasaTor.Tests
{
    public class ServiceConfigurationTests
    {
        [Fact]
        public async Task JoinsTheServicesTheWindowNeeds()
        {
            TestEnvironment.UseFreshAppData();
            var container = await ServiceConfiguration.ConfigureServicesAsync();

            Assert.Same(container.GetService<IChatRepository>(), container.GetService<IMessageRepository>());
            Assert.IsType<BrasaTorService>(container.GetService<IAiService>());
            Assert.IsType<MarkdigMarkdownParser>(container.GetService<IMarkdownHandler>());
            Assert.Same(container.GetService<IMarkdownHandler>(), container.GetService<IMarkdownHandler>());
        }
    }
}
