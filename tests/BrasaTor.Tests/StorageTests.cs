/*
 * Runs SqlHistoryStorage against a real SQLite file in a fresh application-data folder for each
 * test. One test takes chats and messages through create, add, update, read and delete. The other
 * first plants an old-shaped Messages table, then checks that storing and reading messages still
 * work.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrasaTor.Data;
using BrasaTor.Data.Models;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrasaTor.Tests
{
    public class StorageTests
    {
        [Fact]
        public async Task StoresChatsAndTheirMessages()
        {
            // A new empty folder per test means chat.db starts absent, so rows from earlier tests
            // cannot leak in.
            TestEnvironment.UseFreshAppData();
            using var storage = new SqlHistoryStorage();

            var chat = await storage.CreateAsync("First");
            var other = await storage.CreateAsync("Other");
            // The chat id handed to AddAsync ties the message to that chat.
            await storage.AddAsync(chat.Id, Message.CreateNew("user", "hello", 0));
            // The reply is stored empty and filled in later by its id, so the asserts check that
            // UpdateAsync replaces content and that insertion order is kept.
            var reply = await storage.AddAsync(chat.Id, Message.CreateNew("assistant", "", chat.Id));
            await storage.UpdateAsync(reply.Id, "hi there");

            var messages = (await storage.GetByChatIdAsync(chat.Id)).ToList();
            Assert.Equal(new[] { "user", "assistant" }, messages.Select(m => m.Role));
            Assert.Equal(new[] { "hello", "hi there" }, messages.Select(m => m.Content));
            Assert.Empty(await storage.GetByChatIdAsync(other.Id));

            chat.Name = "Renamed";
            await storage.UpdateAsync(chat);
            Assert.Equal("Renamed", (await storage.GetByIdAsync(chat.Id)).Name);

            // Messages go before the chat itself; afterwards both reads come back empty while
            // "Other" stays stored.
            await storage.DeleteByChatIdAsync(chat.Id);
            await storage.DeleteAsync(chat.Id);
            Assert.Null(await storage.GetByIdAsync(chat.Id));
            Assert.Empty(await storage.GetByChatIdAsync(chat.Id));
            Assert.Equal(new[] { other.Id }, (await storage.GetAllAsync()).Select(c => c.Id));
        }

        [Fact]
        public async Task RebuildsAMessagesTableWithoutChatId()
        {
            TestEnvironment.UseFreshAppData();
            var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "chat.db");
            // Pooling=False makes disposal really close the file, so no connection from this setup
            // is still open when SqlHistoryStorage opens chat.db.
            using (var old = new SqliteConnection($"Data Source={dbPath};Pooling=False"))
            {
                old.Open();
                using var command = old.CreateCommand();
                // This table has no ChatId column, which is the shape the storage must rebuild
                // when it starts.
                command.CommandText = "CREATE TABLE Messages (Id INTEGER PRIMARY KEY, Text TEXT)";
                command.ExecuteNonQuery();
            }
            using var storage = new SqlHistoryStorage();

            var chat = await storage.CreateAsync("After upgrade");
            await storage.AddAsync(chat.Id, Message.CreateNew("user", "still works", chat.Id));

            Assert.Equal("still works", (await storage.GetByChatIdAsync(chat.Id)).Single().Content);
        }
    }
}
