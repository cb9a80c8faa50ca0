/*
 * Keeps a SQLite-backed queue of sync items and a table of file-info records, which callers
 * enqueue, read, re-status and delete. Instances come only from CreateAsync, which builds the
 * tables before any other call can run. Each public method opens its own connection from the
 * stored connection string and closes it on return; most writes run inside a transaction that
 * commits only after a row-count check passes. The private helpers take a caller's command and
 * reset its text and parameters, so one command can run several statements in a row.
 * SaveFileInfoAndEnqueueAsync uses that to upsert a file info and queue its sync item in one
 * transaction.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;

public sealed class SyncItemsStorage : IDisposable
{
    /// <summary>
    /// Built once in the constructor; every method opens a fresh connection from it, so no
    /// connection or transaction is shared between calls.
    /// </summary>
    private readonly string _connectionString; 

    /// <summary>
    /// Async factory, because the constructor cannot await schema creation. Callers always get a
    /// storage whose tables exist. With clearItems, sync items left queued by an earlier run are
    /// deleted; the file infos stay.
    /// </summary>
    public static async Task<SyncItemsStorage> CreateAsync(string dbFilePath, bool useConnectionPooling = true, bool clearItems = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbFilePath);

        var storage = new SyncItemsStorage(dbFilePath, useConnectionPooling);
        // Tables must exist before the optional clear, because on a new database file the DELETE
        // would fail against a missing SyncItems table.
        await storage.InitializeAsync();
        if (clearItems)
        {
            await storage.ClearSyncItemsAsync();
        }

        return storage;
    }

    private SyncItemsStorage(string dbFilePath, bool useConnectionPooling)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbFilePath);
        _connectionString = $"Data Source={dbFilePath}";
        // With pooling off, disposing a connection closes the database file. With pooling on,
        // closed connections stay in the pool until Dispose clears it.
        if (!useConnectionPooling)
        {
            _connectionString += ";Pooling=false";
        }
    }

    public void Dispose()
    {
        // ClearAllPools empties the pools for every connection string in the process, not only
        // this one, so other storages' idle connections close too.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// The schema has no foreign key, so this inserts even when no FileInfos row has fileInfoId.
    /// The row is read back after commit and returned as stored.
    /// </summary>
    public async Task<SyncItem> EnqueueSyncItemAsync(Guid userId, Guid fileInfoId, string localPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        if (fileInfoId == Guid.Empty)
        {
            throw new ArgumentException("Must not be empty Guid", nameof(fileInfoId));
        }

        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        // One timestamp feeds both StatusTimeUtc and EnqueueTimeUtc, so a fresh item has the two
        // times equal.
        var utcNow = DateTime.UtcNow;

        // The id is made here rather than by the database so the read-back below can look the row
        // up by it.
        var id = Guid.NewGuid().ToString();

        // --( Insert sync item as 'Pending'
        {
            // The inner braces dispose the command before the commit; if the insert throws, the
            // transaction is disposed uncommitted and nothing is written.
            await using var tx = dbConnection.BeginTransaction();

            {
                await using var dbCommand = dbConnection.CreateCommand();

                dbCommand.Transaction = tx;

                await InsertSyncItemAsync(dbCommand, id, userId, fileInfoId, localPath, utcNow);
            }

            await tx.CommitAsync();
        }

        // --( Get the newly created sync item
        {
            // A new command with no transaction, since the insert's transaction is already
            // committed.
            await using var dbCommand = dbConnection.CreateCommand();

            var item = await GetSyncItemImplAsync(dbCommand, id);
            if (item == null)
            {
                throw new InvalidOperationException($"Failed to retrieve the newly created sync item with ID: {id}");
            }

            return item;
        }
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public async Task<SyncItem?> GetSyncItemAsync(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var dbCommand = dbConnection.CreateCommand();
        return await GetSyncItemImplAsync(dbCommand, id);
    }

    /// <summary>
    /// Guid.Empty is rejected up front; an id with no row returns null.
    /// </summary>
    public async Task<FileInfo?> GetFileInfoAsync(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Must not be empty Guid", nameof(id));
        }

        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
            SELECT
                [Id], [UserId], [LocalPath], [TimestampUtc],
                [SceneName], [NoOfClips], [Thumbnail],
                [ImportTeamId], [ImportProjectId], [ImportSceneId], [ImportTimeUtc]
            FROM [FileInfos]
            WHERE [Id] = @Id;
            """
        ;

        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@Id", id);

        await using (var reader = await dbCommand.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                // ReadFileInfo maps by column position, so it depends on the SELECT keeping this
                // column order.
                return ReadFileInfo(reader);
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Inserts or updates by Id (see InsertOrUpdateFileInfo) and commits only if exactly one row
    /// was affected.
    /// </summary>
    public async Task SaveFileInfoAsync(FileInfo fileInfo)
    {
        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var tx = dbConnection.BeginTransaction();

        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = tx;

        await InsertOrUpdateFileInfo(dbCommand, fileInfo);

        await tx.CommitAsync();
    }

    /// <summary>
    /// Saves or updates a <see cref="FileInfo"/> and enqueues it for synchronization in a single transaction.
    /// </summary>
    /// <param name="fileInfo"></param>
    /// <returns>The <see cref="SyncItem"/> that was created and enqueued.</returns>
    /// <remarks>
    /// There are no calls to <see cref="SaveFileInfoAsync"/> or <see cref="EnqueueSyncItemAsync"/> because they
    /// open new database connections which has some performance penalty.. Not that this is performance critical,
    /// it is called once per file 
    /// </remarks>
    public async Task<SyncItem> SaveFileInfoAndEnqueueAsync(FileInfo fileInfo)
    {
        ArgumentNullException.ThrowIfNull(fileInfo);
        // LocalPath is checked here because it is copied into the sync item row, whose LocalPath
        // column is NOT NULL.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileInfo.LocalPath);

        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        var id = Guid.NewGuid().ToString();

        // --( Save or update FileInfo
        {
            await using var tx = dbConnection.BeginTransaction();

            {
                await using var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = tx;
                // Both statements share one command and one transaction. If the sync item insert
                // throws, the transaction is disposed without commit and the file info upsert is
                // rolled back as well.
                await InsertOrUpdateFileInfo(dbCommand, fileInfo);
                await InsertSyncItemAsync(dbCommand, id, fileInfo.UserId, fileInfo.Id, fileInfo.LocalPath, DateTime.UtcNow);
                // Committed inside the inner block, so the command is disposed only after the
                // transaction ends.
                await tx.CommitAsync();
            }
        }

        // --( Get the newly created sync item, and return it.
        {
            await using var dbCommand = dbConnection.CreateCommand();
            // Reused helper resets CommandText and parameters, so this fresh command needs no
            // setup of its own.
            var syncItem = await GetSyncItemImplAsync(dbCommand, syncItemId: id);
            if (syncItem == null)
            {
                throw new InvalidOperationException($"Failed to retrieve the newly created sync item with Id: {id}");
            }

            return syncItem;
        }
    }

    /// <summary>
    /// A null userId returns every user's file infos; otherwise only that user's. Rows come newest
    /// TimestampUtc first.
    /// </summary>
    public async Task<List<FileInfo>> GetFileInfosAsync(Guid? userId = null)
    {
        var fileInfos = new List<FileInfo>();

        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var tx = dbConnection.BeginTransaction();

        await using var dbCommand = dbConnection.CreateCommand();

        var sb = new System.Text.StringBuilder();

        sb.AppendLine(
            """
            SELECT
                [Id], [UserId], [LocalPath], [TimestampUtc],
                [SceneName], [NoOfClips], [Thumbnail],
                [ImportTeamId], [ImportProjectId], [ImportSceneId], [ImportTimeUtc]
            FROM [FileInfos]
            """
        );

        if (userId != null)
        {
            sb.AppendLine("WHERE [UserId] = @UserId");
            // The parameter is added only when the WHERE clause is, so the SQL text and its
            // parameters always match.
            dbCommand.Parameters.AddWithValue("@UserId", userId);
        }

        // Appended after the optional WHERE so the clause order stays valid in both cases.
        sb.AppendLine("ORDER BY [TimestampUtc] DESC;");

        dbCommand.Transaction = tx;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = sb.ToString();

        await dbCommand.PrepareAsync();

        await using var dbReader = await dbCommand.ExecuteReaderAsync();
        while (await dbReader.ReadAsync())
        {
            fileInfos.Add(ReadFileInfo(dbReader));
        }

        return fileInfos;
    }

    /// <summary>
    /// The query has no filter on Status, so every row in SyncItems comes back, whatever its
    /// status, in no set order.
    /// </summary>
    public async Task<List<SyncItem>> GetAllPendingItemsAsync()
    {
        List<SyncItem> items = [];

        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var tx = dbConnection.BeginTransaction();

        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = tx;

        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
            SELECT [Id], [UserId], [FileInfoId], [Status], [StatusTimeUtc], [LocalPath], [EnqueueTimeUtc], [Error]
            FROM [SyncItems];
            """
        ;

        await using var dbReader = await dbCommand.ExecuteReaderAsync();
        while (await dbReader.ReadAsync())
        {
            // ReadSyncItem maps by position and matches this SELECT's column order.
            items.Add(ReadSyncItem(dbReader));
        }

        return items;
    }

    /// <summary>
    /// A call without error writes NULL to Error, clearing any earlier message; StatusTimeUtc is
    /// set to the current UTC time.
    /// </summary>
    public async Task SetItemStatusAsync(string id, SyncItemStatus status, string? error = null)
    {
        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var tx = dbConnection.BeginTransaction();

        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = tx;

        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
            UPDATE [SyncItems] SET
                [Status] = @Status,
                [Error] = @Error,
                [StatusTimeUtc] = @StatusTimeUtc
            WHERE [Id] = @Id;
            """
        ;

        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@Id", id);
        dbCommand.Parameters.AddWithValue("@Status", (int)status);
        dbCommand.Parameters.AddWithValue("@Error", (object?)error ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@StatusTimeUtc", DateTime.UtcNow);

        var rowsAffected = dbCommand.ExecuteNonQuery();
        // Zero rows means no item has this id. The throw skips the commit, so the transaction is
        // disposed and nothing changes.
        if (rowsAffected != 1)
        {
            throw new InvalidOperationException($"Failed to update status for sync item with ID: {id}");
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// Throws when no row matches, so deleting the same id a second time fails instead of passing
    /// silently.
    /// </summary>
    public async Task DeleteSyncItemAsync(string id)
    {
        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var tx = dbConnection.BeginTransaction();

        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = tx;

        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
            DELETE FROM [SyncItems] WHERE [Id] = @Id;
            """
        ;

        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@Id", id);

        var rowsAffected = dbCommand.ExecuteNonQuery();
        // A missing id gives 0 rows; the commit below is then skipped.
        if (rowsAffected != 1)
        {
            throw new InvalidOperationException($"Failed to delete sync item with ID: {id}");
        }

        await tx.CommitAsync();
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe on every start-up; an existing table is left as it is, even if
    /// its columns differ from these.
    /// </summary>
    private async Task InitializeAsync()
    {
        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var tx = dbConnection.BeginTransaction();

        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
            CREATE TABLE IF NOT EXISTS [SyncItems] (
                [Id] TEXT NOT NULL PRIMARY KEY,
                [UserId] TEXT NOT NULL,
                [FileInfoId] TEXT NOT NULL,
                [Status] INTEGER NOT NULL,
                [StatusTimeUtc] INTEGER NOT NULL,
                [LocalPath] TEXT NOT NULL,
                [EnqueueTimeUtc] INTEGER NOT NULL,
                [Error] TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS [FileInfos] (
                [Id] TEXT NOT NULL PRIMARY KEY,
                [UserId] TEXT NOT NULL,
                [LocalPath] TEXT NOT NULL,
                [TimestampUtc] INTEGER NOT NULL,
                [SceneName] TEXT NOT NULL,
                [NoOfClips] INTEGER NOT NULL,
                [Thumbnail] TEXT NULL,
                [ImportTeamId] TEXT NULL,
                [ImportProjectId] TEXT NULL,
                [ImportSceneId] TEXT NULL,
                [ImportTimeUtc] INTEGER NOT NULL
            );
            """
        ;

        // Both CREATE statements run from this one command text, inside the transaction committed
        // below.
        dbCommand.ExecuteNonQuery();

        await tx.CommitAsync();
    }

    /// <summary>
    /// Deletes every row in SyncItems, whatever its Status.
    /// </summary>
    private async Task ClearSyncItemsAsync()
    {
        await using var dbConnection = new SqliteConnection(_connectionString);
        await dbConnection.OpenAsync();

        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.CommandType = CommandType.Text;
        // A single statement with no WHERE, so it runs without an explicit transaction.
        dbCommand.CommandText = "DELETE FROM [SyncItems];";

        await dbCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Overwrites the command's text and parameters, so the caller may pass a command that ran
    /// other statements before. Returns null when no row matches.
    /// </summary>
    private async Task<SyncItem?> GetSyncItemImplAsync(SqliteCommand dbCommand, string syncItemId)
    {
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
                SELECT [Id], [UserId], [FileInfoId], [Status], [StatusTimeUtc], [LocalPath], [EnqueueTimeUtc], [Error]
                FROM [SyncItems]
                WHERE [Id] = @Id;
            """
        ;

        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@Id", syncItemId);

        await using (var reader = await dbCommand.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                return ReadSyncItem(reader);
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Column indexes follow the SELECT order used in GetSyncItemImplAsync and
    /// GetAllPendingItemsAsync. Status is cast from its stored integer. Error is NULL for an item
    /// that has never received an error.
    /// </summary>
    private static SyncItem ReadSyncItem(SqliteDataReader reader)
    {
        return new SyncItem
        {
            Id           = reader.GetString(0),
            UserId       = reader.GetGuid(1),
            FileInfoId   = reader.GetGuid(2),
            Status       = (SyncItemStatus)reader.GetInt32(3),
            StatusTime   = reader.GetDateTime(4),
            LocalPath    = reader.GetString(5),
            EnqueueTime  = reader.GetDateTime(6),
            Error        = reader.IsDBNull(7) ? null : reader.GetString(7)
        };
    }

    /// <summary>
    /// Nullable columns are checked with IsDBNull first, so a NULL Thumbnail or import id becomes
    /// null instead of throwing in GetString or GetGuid.
    /// </summary>
    private static FileInfo ReadFileInfo(SqliteDataReader reader)
    {
        return new FileInfo
        {
            Id              = reader.GetGuid(0),
            UserId          = reader.GetGuid(1),
            LocalPath       = reader.GetString(2),

            TimestampUtc = reader.GetDateTimeOffset(3),

            SceneName       = reader.GetString(4),
            NoOfClips       = reader.GetInt32(5),
            Thumbnail       = reader.IsDBNull(6) ? null : reader.GetString(6),

            ImportTeamId    = reader.IsDBNull(7) ? null : (Guid?)reader.GetGuid(7),
            ImportProjectId = reader.IsDBNull(8) ? null : (Guid?)reader.GetGuid(8),
            ImportSceneId   = reader.IsDBNull(9) ? null : (Guid?)reader.GetGuid(9),
            ImportTimeUtc   = reader.GetDateTimeOffset(10)
        };
    }

    /// <summary>
    /// Error is left out of the column list, so a new item starts with NULL Error and Pending
    /// status. A repeated id breaks the primary key and the insert throws.
    /// </summary>
    private static async Task InsertSyncItemAsync(SqliteCommand dbCommand, string id, Guid userId, Guid fileInfoId, string localPath, DateTime utcNow)
    {
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
            INSERT INTO [SyncItems] ([Id], [UserId], [FileInfoId], [Status], [StatusTimeUtc], [LocalPath], [EnqueueTimeUtc])
            VALUES (@Id, @UserId, @FileInfoId, @Status, @StatusTimeUtc, @LocalPath, @EnqueueTimeUtc);
            """
        ;

        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@Id", id);
        dbCommand.Parameters.AddWithValue("@UserId", userId);
        dbCommand.Parameters.AddWithValue("@FileInfoId", fileInfoId);
        dbCommand.Parameters.AddWithValue("@StatusTimeUtc", utcNow);
        dbCommand.Parameters.AddWithValue("@LocalPath", localPath);
        dbCommand.Parameters.AddWithValue("@EnqueueTimeUtc", utcNow);
        dbCommand.Parameters.AddWithValue("@Status", (int)SyncItemStatus.Pending);

        var rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        // A plain INSERT affects exactly one row, so any other count is treated as failure.
        if (rowsAffected != 1)
        {
            throw new InvalidOperationException($"Failed to insert SyncItem with Id: {id}, for FileInfo with Id: {fileInfoId}");
        }
    }

    /// <summary>
    /// Upserts on Id. UserId is missing from the update list, so an existing row keeps its first
    /// owner. For example, saving Id X with user A and then Id X with user B leaves user A, with
    /// the other columns taken from the second save.
    /// </summary>
    private static async Task InsertOrUpdateFileInfo(SqliteCommand dbCommand, FileInfo fileInfo)
    {
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText =
            """
            INSERT INTO [FileInfos]
                (
                    [Id], [UserId], [LocalPath], [TimestampUtc],
                    [SceneName], [NoOfClips], [Thumbnail],
                    [ImportTeamId], [ImportProjectId], [ImportSceneId], [ImportTimeUtc]
                ) VALUES
                    ( @Id, @UserId, @LocalPath, @TimestampUtc,
                      @SceneName, @NoOfClips, @Thumbnail,
                      @ImportTeamId, @ImportProjectId, @ImportSceneId, @ImportTimeUtc
                    )
                  ON CONFLICT ([Id]) DO UPDATE SET
                    [LocalPath] = @LocalPath,
                    [TimestampUtc] = @TimestampUtc,
                    [SceneName] = @SceneName,
                    [NoOfClips] = @NoOfClips,
                    [Thumbnail] = @Thumbnail,
                    [ImportTeamId] = @ImportTeamId,
                    [ImportProjectId] = @ImportProjectId,
                    [ImportSceneId] = @ImportSceneId,
                    [ImportTimeUtc] = @ImportTimeUtc
                  WHERE [Id] = @Id
            ;
            """
        ;

        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@Id", fileInfo.Id);
        dbCommand.Parameters.AddWithValue("@UserId", fileInfo.UserId);
        dbCommand.Parameters.AddWithValue("@LocalPath", fileInfo.LocalPath);
        dbCommand.Parameters.AddWithValue("@TimestampUtc", fileInfo.TimestampUtc);
        dbCommand.Parameters.AddWithValue("@SceneName", fileInfo.SceneName);
        dbCommand.Parameters.AddWithValue("@NoOfClips", fileInfo.NoOfClips);
        // Null optional values go in as DBNull, so their columns hold NULL, and ReadFileInfo turns
        // them back into null.
        dbCommand.Parameters.AddWithValue("@Thumbnail", (object?)fileInfo.Thumbnail ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@ImportTeamId", (object?)fileInfo.ImportTeamId ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@ImportProjectId", (object?)fileInfo.ImportProjectId ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@ImportSceneId", (object?)fileInfo.ImportSceneId ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@ImportTimeUtc", fileInfo.ImportTimeUtc);

        var rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        // SQLite counts one row for either the insert or the update path, so 1 is expected in both
        // cases.
        if (rowsAffected != 1)
        {
            throw new InvalidOperationException($"Failed to insert/update FileInfo with Id: {fileInfo.Id}");
        }
    }
}
