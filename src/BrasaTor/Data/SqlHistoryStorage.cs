/*
 * Stores chats and their messages in a SQLite file in the user's roaming application data folder
 * and runs its SQL through Dapper. Every public method first calls GetConnectionAsync, which runs
 * a one-time schema setup under a semaphore and then opens a single connection that later calls
 * share until Dispose. During setup an existing file is opened and checked, and it is deleted if
 * that throws SqliteException; any missing tables are then created inside a transaction. Each
 * write runs in its own transaction, which is committed on success and rolled back and rethrown on
 * failure, and each insert reads its new key back with last_insert_rowid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using BrasaTor.Data.Models;
using BrasaTor.Data.Interfaces;

#pragma warning disable VSTHRD103 
namespace BrasaTor.Data
{
    /// <summary>
    /// Implements both repository interfaces, so chat and message calls share one connection and
    /// one setup.
    /// </summary>
    public class SqlHistoryStorage : IChatRepository, IMessageRepository, IDisposable
    {
        /// <summary>
        /// Built once in the constructor and used for every connection opened here, whether for
        /// setup or for shared use.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Set only after the setup transaction commits, so a failed setup runs again on the next
        /// call.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Count of 1, so only one caller at a time runs setup; disposed in Dispose.
        /// </summary>
        private readonly SemaphoreSlim _initializationLock = new SemaphoreSlim(1, 1);
        private readonly string _dbPath;
        /// <summary>
        /// Null until the first call, then opened once and kept open for the object's lifetime.
        /// </summary>
        private SqliteConnection _sharedConnection;
        private bool _disposed;

        public SqlHistoryStorage()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The file sits directly in the per-user roaming application data folder, not in a
            // subfolder.
            _dbPath = Path.Combine(appDataPath, "chat.db");

            // Mode=ReadWriteCreate lets the first open create the file, so a missing or
            // just-deleted database comes back empty; Cache=Shared lets connections in this
            // process share one SQLite cache.
            _connectionString = $"Data Source={_dbPath};" +
                              "Cache=Shared;" +
                              "Mode=ReadWriteCreate;";
        }

        private async Task<SqliteConnection> GetConnectionAsync()
        {
            // Checked before anything else, so a disposed object never reruns setup or reopens a
            // connection.
            if (_disposed)
                throw new ObjectDisposedException(nameof(SqlHistoryStorage));

            // Setup finishes before the shared connection opens, because setup may delete the file
            // that connection would use.
            await EnsureInitializedAsync();

            if (_sharedConnection == null)
            {
                _sharedConnection = new SqliteConnection(_connectionString);
                await _sharedConnection.OpenAsync();
            }

            return _sharedConnection;
        }

        private async Task EnsureInitializedAsync()
        {
            // Fast path once setup has succeeded; the lock is not taken.
            if (_isInitialized)
                return;

            await _initializationLock.WaitAsync();
            try
            {
                // Checked again under the lock, so a caller that waited while another finished
                // setup returns here instead of repeating it.
                if (_isInitialized)
                    return;

                // Delete old database if exists to ensure clean schema
                if (File.Exists(_dbPath))
                {
                    try
                    {
                        // A separate short-lived connection does the check and is disposed before
                        // any delete runs.
                        using (var testConnection = new SqliteConnection(_connectionString))
                        {
                            // Failing to open a damaged or non-database file, or failing the
                            // schema query, raises SqliteException; the catch then deletes the
                            // file with every stored chat. Other exception types leave setup,
                            // release the lock and keep the flag false.
                            await testConnection.OpenAsync();
                            // Try to verify if we can access the correct tables
                            await VerifySchemaAsync(testConnection);
                        }
                    }
                    catch (SqliteException)
                    {
                        // If there's any error, delete the old database
                        File.Delete(_dbPath);
                    }
                }

                // A fresh connection, not the shared one, creates the schema; on a file deleted
                // just above, this open creates the file again.
                using (var connection = new SqliteConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    // Table creation and the check share one transaction, so a failure leaves no
                    // half-made schema behind.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            await CreateTablesAsync(connection);
                            // Run again inside the transaction, so a Messages table that lacks
                            // ChatId is dropped and rebuilt before the commit.
                            await VerifySchemaAsync(connection);
                            transaction.Commit();
                            _isInitialized = true;
                        }
                        catch (Exception)
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // Released in finally, so the lock is freed after success, an early return or an
                // exception.
                _initializationLock.Release();
            }
        }

        private async Task VerifySchemaAsync(SqliteConnection connection)
        {
            // Check if Messages table has the correct columns
            var columns = await connection.QueryAsync<string>(
                "SELECT name FROM pragma_table_info('Messages')");
            
            // Compared ignoring case, the same way SQLite treats column names.
            if (!columns.Contains("ChatId", StringComparer.OrdinalIgnoreCase))
            {
                // If columns are missing, drop and recreate the table
                await connection.ExecuteAsync("DROP TABLE IF EXISTS Messages");
                // IF NOT EXISTS leaves Chats as it is and creates only the Messages table that was
                // just dropped.
                await CreateTablesAsync(connection);
            }
        }

        private async Task CreateTablesAsync(SqliteConnection connection)
        {
            // Both statements use IF NOT EXISTS, so running them on an existing database changes
            // nothing. The datetime('now') defaults apply only when an insert leaves out the
            // column, and the inserts here always supply it.
            await connection.ExecuteAsync(@"
    CREATE TABLE IF NOT EXISTS ""Chats"" (
        ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
        ""Name"" TEXT NOT NULL,
        ""CreatedAt"" TEXT NOT NULL DEFAULT (datetime('now')),
        ""UpdatedAt"" TEXT NOT NULL DEFAULT (datetime('now'))
    )");

            await connection.ExecuteAsync(@"
    CREATE TABLE IF NOT EXISTS ""Messages"" (
        ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
        ""ChatId"" INTEGER NOT NULL,
        ""Role"" TEXT NOT NULL,
        ""Content"" TEXT NOT NULL,
        ""CreatedAt"" TEXT NOT NULL DEFAULT (datetime('now')),
        FOREIGN KEY (""ChatId"") REFERENCES ""Chats"" (""Id"") ON DELETE CASCADE
    )");
        }

        // Messages
        public async Task<Message> AddAsync(int chatId, Message message)
        {
            // The chatId argument replaces any ChatId already on the message; the object passed in
            // is changed and then returned.
            message.ChatId = chatId;
            var connection = await GetConnectionAsync();

            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    // INSERT and SELECT run as one batch on the same connection, so
                    // last_insert_rowid gives the row just inserted, and the SELECT's single value
                    // is returned as the scalar.
                    const string sql = @"INSERT INTO Messages (ChatId, Role, Content, CreatedAt) 
                                       VALUES (@ChatId, @Role, @Content, @CreatedAt);
                                       SELECT last_insert_rowid();";

                    // Message properties fill the @ parameters by name, and the new key is written
                    // back to message.Id, which was 0 before the insert.
                    message.Id = await connection.ExecuteScalarAsync<int>(sql, message, transaction);
                    transaction.Commit();
                    return message;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public async Task<IEnumerable<Message>> GetByChatIdAsync(int chatId)
        {
            var connection = await GetConnectionAsync();

            // Returns an empty sequence when the chat has no messages or does not exist.
            return await connection.QueryAsync<Message>(
                "SELECT Id, ChatId, Role, Content, CreatedAt FROM Messages WHERE ChatId = @ChatId",
                new { ChatId = chatId }
            );
        }

        // Chats
        public async Task<Chat> CreateAsync(string name)
        {
            var connection = await GetConnectionAsync();

            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    // A null name breaks the NOT NULL column, so the insert throws, the
                    // transaction rolls back and the exception reaches the caller.
                    var chat = Chat.CreateNew(name);
                    const string sql = @"INSERT INTO Chats (Name, CreatedAt, UpdatedAt) 
                                       VALUES (@Name, @CreatedAt, @UpdatedAt);
                                       SELECT last_insert_rowid();";

                    chat.Id = await connection.ExecuteScalarAsync<int>(sql, chat, transaction);
                    transaction.Commit();
                    return chat;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public async Task<IEnumerable<Chat>> GetAllAsync()
        {
            var connection = await GetConnectionAsync();
            // Newest first by the stored CreatedAt text; an empty table gives an empty sequence.
            return await connection.QueryAsync<Chat>(
                "SELECT * FROM Chats ORDER BY CreatedAt DESC");
        }

        public async Task<Chat> GetByIdAsync(int id)
        {
            var connection = await GetConnectionAsync();
            // Returns null when no chat has that id.
            return await connection.QueryFirstOrDefaultAsync<Chat>(
                "SELECT * FROM Chats WHERE Id = @Id",
                new { Id = id });
        }

        /// <summary>
        /// Writes Name and UpdatedAt exactly as the caller set them. This method does not stamp
        /// UpdatedAt and leaves CreatedAt unchanged, and an unknown Id updates no row without
        /// raising an error.
        /// </summary>
        public async Task UpdateAsync(Chat chat)
        {
            var connection = await GetConnectionAsync();

            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    const string sql = @"UPDATE Chats SET Name = @Name, UpdatedAt = @UpdatedAt WHERE Id = @Id";
                    await connection.ExecuteAsync(sql, chat, transaction);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// The statement touches only Chats; DeleteByChatIdAsync removes a chat's messages. An id
        /// with no row raises no error.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            var connection = await GetConnectionAsync();

            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    await connection.ExecuteAsync(
                        "DELETE FROM Chats WHERE Id = @Id",
                        new { Id = id },
                        transaction);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes every message of the chat in one statement; when nothing matches, no error is
        /// raised.
        /// </summary>
        public async Task DeleteByChatIdAsync(int chatId)
        {
            var connection = await GetConnectionAsync();

            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    await connection.ExecuteAsync(
                        "DELETE FROM Messages WHERE ChatId = @ChatId",
                        new { ChatId = chatId },
                        transaction);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public async Task DeleteByIdAsync(int messageId)
        {
            var connection = await GetConnectionAsync();

            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    await connection.ExecuteAsync(
                        "DELETE FROM Messages WHERE Id = @Id",
                        new { Id = messageId },
                        transaction);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Changes only Content; Role, ChatId and CreatedAt stay as stored, and an unknown id
        /// matches no row.
        /// </summary>
        public async Task UpdateAsync(int messageId, string content)
        {
            var connection = await GetConnectionAsync();
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    const string sql = @"UPDATE Messages 
                                       SET Content = @Content 
                                       WHERE Id = @Id";

                    await connection.ExecuteAsync(sql, new { Id = messageId, Content = content }, transaction);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Later calls return here, and SuppressFinalize after the first call keeps the
            // finalizer from running afterwards.
            if (_disposed)
                return;

            // Set first, so from now on GetConnectionAsync throws ObjectDisposedException.
            _disposed = true;
            _sharedConnection?.Dispose();
            _initializationLock.Dispose();
            GC.SuppressFinalize(this);
        }

        ~SqlHistoryStorage()
        {
            Dispose();
        }
    }
}
