using System.Linq;
using System.Threading.Tasks;
using BrasaTor.Data;
using BrasaTor.Data.Models;
using Xunit;

namespace BrasaTor.Tests
{
    public class StorageTests
    {
        [Fact]
        public async Task StoresChatsAndTheirMessages()
        {
            TestEnvironment.UseFreshAppData();
            using var storage = new SqlHistoryStorage();

            var chat = await storage.CreateAsync("First");
            var other = await storage.CreateAsync("Other");
            // The chat id handed to AddAsync ties the message to that chat.
            await storage.AddAsync(chat.Id, Message.CreateNew("user", "hello", 0));
            var reply = await storage.AddAsync(chat.Id, Message.CreateNew("assistant", "", chat.Id));
            await storage.UpdateAsync(reply.Id, "hi there");

            var messages = (await storage.GetByChatIdAsync(chat.Id)).ToList();
            Assert.Equal(new[] { "user", "assistant" }, messages.Select(m => m.Role));
            Assert.Equal(new[] { "hello", "hi there" }, messages.Select(m => m.Content));
            Assert.Empty(await storage.GetByChatIdAsync(other.Id));

            chat.Name = "Renamed";
            await storage.UpdateAsync(chat);
            Assert.Equal("Renamed", (await storage.GetByIdAsync(chat.Id)).Name);

            await storage.DeleteByChatIdAsync(chat.Id);
            await storage.DeleteAsync(chat.Id);
            Assert.Null(await storage.GetByIdAsync(chat.Id));
            Assert.Empty(await storage.GetByChatIdAsync(chat.Id));
            Assert.Equal(new[] { other.Id }, (await storage.GetAllAsync()).Select(c => c.Id));
        }
    }
}
