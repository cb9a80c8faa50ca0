/*
 * Stores and queries scene asset data in a local SQLite database. It reads per-asset change rows
 * newer than a sync timestamp, stamps changes as synced, inserts texture and folder rows, lists
 * locally modified assets for syncing, and creates the schema. Each public method opens its own
 * connection from _connectionString and starts a transaction; write methods commit only after
 * every statement succeeds. The asset queries select a fixed 30-column list whose order
 * ReadDbRmpAsset reads by position, so the SELECT lists and that reader must change together.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EntityTypes.Folders;
using EntityTypes.Texture;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Runs two SELECTs in one batch. The first gives the asset's server_sync_ts from
        /// RmpAssets; the second gives its AssetChanges rows whose SyncTimestamp is strictly
        /// greater than lastSyncTimestamp. For example, with lastSyncTimestamp 100, a change at 100
        /// is skipped and one at 101 is returned. If the asset has no RmpAssets row,
        /// result.lastSyncTimestamp keeps the value SceneAssetModifications starts with.
        /// </summary>
        public async Task<SceneAssetModifications> LoadSceneAssetModifications(
            TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, long lastSyncTimestamp
        )
        {
            var result = new SceneAssetModifications();

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = System.Data.CommandType.Text;
            
            // The statement order here fixes the order of result sets: the reader sees the
            // timestamp set first, then the changes.
            dbCommand.CommandText = @"SELECT [server_sync_ts]
                                       FROM [RmpAssets] WHERE
                                       [TeamId] = @teamId AND
                                       [ProjectId] = @projectId AND
                                       [SceneId] = @sceneId AND
                                       [AssetId] = @assetId;
                                       SELECT m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], m.[SyncTimestamp], m.[property_change_base64]
                                       FROM [AssetChanges] AS m WHERE
                                       m.[TeamId] = @teamId AND
                                       m.[ProjectId] = @projectId AND
                                       m.[SceneId] = @sceneId AND
                                       m.[AssetId] = @assetId AND
                                       m.[SyncTimestamp] > @lastSyncTimestamp";

            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
            dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", lastSyncTimestamp);

            await using var dbReader = await dbCommand.ExecuteReaderAsync();

            // Only the first row of the timestamp result set is read.
            if (await dbReader.ReadAsync())
            {
                // The first part of the reader returns the last sync timestamp
                result.lastSyncTimestamp = dbReader.GetInt64(0);
            }

            // NextResultAsync moves past any remaining timestamp rows to the change rows. It must
            // be called even when the first set was empty.
            if (await dbReader.NextResultAsync())
            {
                // The second part of the reader returns the asset changes
                while (await dbReader.ReadAsync())
                {
                    // ReadSceneAssetModification gets the reader positioned on a row holding the
                    // seven columns in the order listed in the second SELECT.
                    result.assetChanges.Add(ReadSceneAssetModification(dbReader));
                }
            }

            return result;
        }

        /// <summary>
        /// Reuses one prepared UPDATE for every modification, matching rows by ChangeUId against
        /// each modification's id. Each matched row gets the same wall-clock Timestamp and the
        /// given syncTimestamp. Updates become visible only at the final commit, so an exception
        /// part way leaves no row changed. An id with no matching row updates nothing without
        /// error, and an empty list commits an empty transaction.
        /// </summary>
        public async Task UpdateSyncTimestamp(
            TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId,
            List<SceneAssetModification> assetModifications, long syncTimestamp
        )
        {
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();

            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = System.Data.CommandType.Text;

            dbCommand.CommandText = @"UPDATE [AssetChanges] SET
                                      [Timestamp] = @timestamp,
                                      [syncTimestamp] = @syncTimestamp
                                      WHERE [changeUId] = @changeUId";
            // Parameters are declared with their types before Prepare so the statement is compiled
            // once and only the values change per iteration.
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
            dbCommand.Prepare();

            // Captured once before the loop, in DateTime ticks, so every row updated by this call
            // carries an identical Timestamp.
            var timestamp = DateTime.UtcNow.Ticks;

            foreach (var assetModification in assetModifications)
            {
                dbCommand.Parameters["@timestamp"].Value = timestamp;
                dbCommand.Parameters["@syncTimestamp"].Value = syncTimestamp;
                dbCommand.Parameters["@changeUId"].Value = assetModification.id;
                await dbCommand.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }

        /// <summary>
        /// Inserts one RmpTextures row for every texture in the nested lists, in order, all in one
        /// transaction. For example, [[a, b], [c]] gives three inserts and returns the rows for a,
        /// b and c in that order. Any failed check or insert throws before the commit, so none of
        /// the rows from the call persist.
        /// </summary>
        public async Task<List<RmpTexture>> CreateSceneAssetRmpTextures(
            TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, RmpAsset parentRmp,
            List<List<Texture>> materialComponentTextures
        )
        {
            if (teamId == null)
            {
                throw new ArgumentNullException(nameof(teamId));
            }

            if (projectId == null)
            {
                throw new ArgumentNullException(nameof(projectId));
            }

            if (sceneId == null)
            {
                throw new ArgumentNullException(nameof(sceneId));
            }

            if (assetId == null)
            {
                throw new ArgumentNullException(nameof(assetId));
            }

            if (materialComponentTextures == null)
            {
                throw new ArgumentNullException(nameof(materialComponentTextures));
            }

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();

            await using var insertRmpTextureCommand = CreateInsertRmpTexturesCommand(dbConnection, tx);

            // One timestamp is shared by every texture inserted in this batch.
            var concurrencyTimestamp = StudioRuntimes.Syncing.TimestampHelper.GetUnixNow();
            var rmpTextures = new List<RmpTexture>();

            foreach (var componentTextures in materialComponentTextures)
            {
                foreach (var textureAsset in componentTextures)
                {
                    // These id checks against parentRmp run inside the loop, once per texture.
                    // With no textures at all they never run, and the method commits nothing and
                    // returns an empty list.
                    if (teamId != parentRmp.team_id)
                    {
                        throw new InvalidOperationException("Team mismatch");
                    }

                    if (projectId != parentRmp.project_id)
                    {
                        throw new InvalidOperationException("Project mismatch");
                    }

                    if (sceneId != parentRmp.scene_id)
                    {
                        throw new InvalidOperationException("Scene mismatch");
                    }

                    // IsNullOrWhiteSpace rejects whitespace-only values as well as null or empty
                    // ones.
                    if (string.IsNullOrWhiteSpace(textureAsset.textureId))
                    {
                        throw new ArgumentException("No texture id in texture asset");
                    }

                    if (string.IsNullOrWhiteSpace(textureAsset.pathToFile))
                    {
                        throw new ArgumentException("No filename in texture asset");
                    }

                    if (string.IsNullOrWhiteSpace(textureAsset.md5))
                    {
                        throw new ArgumentException("No md5 crc in texture asset");
                    }

                    // The same insert command, created once above, is reused for each texture.
                    var rmpTexture = await ExecuteInsertRmpTextureAsync(
                        insertRmpTextureCommand, textureAsset, parentRmp, concurrencyTimestamp
                    );

                    rmpTextures.Add(rmpTexture);
                }
            }

            tx.Commit();

            return rmpTextures;
        }

        /// <summary>
        /// Always throws. Texture bytes are expected to be on disk already, and the message carries
        /// every argument for diagnosis.
        /// </summary>
        public Task<byte[]> LoadTextureData(AssetId assetId, string textureId, string name, string md5)
        {
            throw new InvalidOperationException(
                $"Texture data should have existed locally and should not be here. Params => {assetId.Value}, {textureId}, {name}, {md5}"
            );
        }

        /// <summary>
        /// Writes into the caller's folderRmpAsset before inserting it, so the caller sees the
        /// changed name, folder_path and asset_type. folder_path is the category's enum member
        /// name, a slash, then folderPath, as in "&lt;CategoryName&gt;/&lt;folderPath&gt;". A value
        /// that is not a defined FolderCategory member makes Enum.GetName return null, leaving
        /// "/&lt;folderPath&gt;".
        /// </summary>
        public async Task<RmpAsset> CreateFolderAsset(RmpAsset folderRmpAsset, string folderName, string folderPath,
            FolderCategory folderCategory)
        {
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = CreateInsertRmpAssetCommand(dbConnection, tx);
            folderRmpAsset.name = folderName;
            folderRmpAsset.folder_path = System.Enum.GetName(typeof(FolderCategory), folderCategory) + "/" + folderPath;
            folderRmpAsset.asset_type = "FOLDER";
            var createdFolderRmpAsset = await ExecuteInsertRmpAssetAsync(dbCommand, folderRmpAsset);
            tx.Commit();

            return createdFolderRmpAsset;
        }

        /// <summary>
        /// Filters by the instance's _teamId, _projectId and _sceneId rather than by arguments. A
        /// row is returned if it was never synced (LocalSyncTimestamp 0) and is not deleted, or if
        /// it was modified after its last local sync. For example, a row with LocalSyncTimestamp 0,
        /// IsDeleted true and LastModified 500 fails the first clause but passes the second (500
        /// &gt; 0). A row with LocalSyncTimestamp 700 and LastModified 500 is excluded.
        /// </summary>
        public async Task<List<RmpSceneAssetBase>> SceneSyncing_LoadLocalModifiedSceneAssets()
        {
            var result = new List<RmpSceneAssetBase>();

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = System.Data.CommandType.Text;

            // This column order must match the positional reads in ReadDbRmpAsset.
            dbCommand.CommandText =
                "SELECT " +
                "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], " +
                "[LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], " +
                "[thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], " +
                "[team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] " +
                "FROM [RmpAssets] " +
                "WHERE " +
                "[TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId " +
                "AND (([LocalSyncTimestamp] = @localSyncTimestamp AND [IsDeleted] = @isDeleted) OR ([LastModified] > [LocalSyncTimestamp]))";

            dbCommand.Parameters.AddWithValue("@teamId", _teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", _projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", _sceneId.Value);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", 0);
            // Microsoft.Data.Sqlite binds the bool as integer 0, matching how SQLite stores the
            // BOOLEAN column.
            dbCommand.Parameters.AddWithValue("@isDeleted", false);

            await using var dbReader = await dbCommand.ExecuteReaderAsync();

            while (await dbReader.ReadAsync())
            {
                result.Add(ReadDbRmpAsset(dbReader));
            }

            return result;
        }

        /// <summary>
        /// Same selection as SceneSyncing_LoadLocalModifiedSceneAssets but with the ids passed in
        /// and no IsDeleted filter, so never-synced deleted rows are included. Each row becomes a
        /// Pending item. Its pair status is PendingFirstPush when localSyncTimestamp is 0, and
        /// PendingPush otherwise, for example after a sync at 700 and an edit at 900.
        /// </summary>
        public async Task<List<SyncingSceneItem>> GetModifiedSceneAssets(
            TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            var result = new List<SyncingSceneItem>();

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = System.Data.CommandType.Text;

            // SQLite column names are case-insensitive, so [localSyncTimestamp] resolves to the
            // LocalSyncTimestamp column.
            dbCommand.CommandText =
                "SELECT " +
                "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], " +
                "[LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], " +
                "[thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], " +
                "[team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] " +
                "FROM [RmpAssets] " +
                "WHERE [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId " +
                "AND ([localSyncTimestamp] = @localSyncTimestamp OR [LastModified] > [localSyncTimestamp])";

            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", 0);

            await using var dbReader = await dbCommand.ExecuteReaderAsync();

            while (await dbReader.ReadAsync())
            {
                var rmpAsset = ReadDbRmpAsset(dbReader);
                
                result.Add(new SyncingSceneItem(
                    rmpAsset, 
                    SyncItemStatus.Pending,
                    rmpAsset.localSyncTimestamp == 0 ? 
                        Syncing.Pair.SyncPairStatus.PendingFirstPush : Syncing.Pair.SyncPairStatus.PendingPush
                ));
            }

            return result;
        }

        /// <summary>
        /// Resolves to &lt;_scenePath&gt;/&lt;assetId&gt;.data.
        /// </summary>
        private string GetSceneFileFullPath(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            return Path.Combine(GetSceneFolderPath(teamId.Value, projectId.Value, sceneId.Value), assetId.Value + ".data");
        }

        /// <summary>
        /// Ignores its arguments and returns _scenePath, so every team, project and scene maps to
        /// the same folder.
        /// </summary>
        private string GetSceneFolderPath(string teamId, string projectId, string sceneId)
        {
            return _scenePath;
        }

        /// <summary>
        /// Every statement is CREATE TABLE IF NOT EXISTS, so rerunning leaves existing tables and
        /// their data as they are. The same rule means columns added to these definitions are not
        /// added to tables that already exist. Tables are created in one transaction, so a failure
        /// part way commits none of them.
        /// </summary>
        private async Task CreateDatabaseIfNotExists()
        {
            try
            {
                await using var dbConnection = new SqliteConnection(_connectionString);
                await dbConnection.OpenAsync();
                await using var tx = dbConnection.BeginTransaction();
                await using var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = tx;
                dbCommand.CommandType = System.Data.CommandType.Text;

                // One command object is shared; each helper overwrites CommandText before
                // executing.
                await CreateDbInfoTableIfNotExists(dbCommand);
                await CreateDbMigrationsHistoryTableIfNotExists(dbCommand);
                await CreateDbRmpAssetsTableIfNotExists(dbCommand);
                await CreateDbRmpTexturesTableIfNotExists(dbCommand);
                await CreateDbRmpAssetGroupsTableIfNotExists(dbCommand);
                await CreateAssetsChangesTableIfNotExists(dbCommand);

                tx.Commit();
            }
            catch (Exception e)
            {
                // The underlying SQLite error is kept as the InnerException.
                throw new Exception("Failed to create database tables", e);
            }
        }

        /// <summary>
        /// Key/value table; the UNIQUE constraint on Key allows at most one row per key.
        /// </summary>
        private async Task CreateDbInfoTableIfNotExists(SqliteCommand dbCommand)
        {
            dbCommand.CommandText =
                "CREATE TABLE IF NOT EXISTS [_Info] (" +
                "  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE," +
                "  [Key] TEXT UNIQUE," +
                "  [Value] TEXT," +
                "  [CreatedUtc] INTEGER," +
                "  [UpdatedUtc] INTEGER);";

            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task CreateDbMigrationsHistoryTableIfNotExists(SqliteCommand dbCommand)
        {
            dbCommand.CommandText =
                "CREATE TABLE IF NOT EXISTS [_MigrationsHistory] (" +
                "  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE," +
                "  [Type] TEXT," +
                "  [Comments] TEXT," +
                "  [CreatedUtc] INTEGER);";

            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// RmpAssets gets Id, Timestamp and the shared base fields from GetCommandText, then these
        /// asset-specific columns.
        /// </summary>
        private async Task CreateDbRmpAssetsTableIfNotExists(SqliteCommand dbCommand)
        {
            dbCommand.CommandText = GetCommandText("RmpAssets",
                "[asset_reference] TEXT, " +
                "[scene_asset_reference] TEXT, " +
                "[file_last_modified] INTEGER, " +
                "[thumb_size_jpg] INTEGER, " +
                "[thumb_size_png] INTEGER, " +
                "[thumb_size_entities] INTEGER, " +
                "[fbx_size] INTEGER, " +
                "[asset_type] TEXT, " +
                "[asset_subtype] TEXT, " +
                "[team_tags] TEXT, " +
                "[take_metadata] TEXT, " +
                "[clip_subtype] TEXT, " +
                "[folder_id] TEXT, " +
                "[folder_path] TEXT, " +
                "[temp_id] TEXT, " +
                "[server_sync_ts] INTEGER, " +
                "[localLastModified] INTEGER");

            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task CreateDbRmpTexturesTableIfNotExists(SqliteCommand dbCommand)
        {
            // RmpTextures shares the base fields and adds texture identity, checksum, modification
            // time and size.
            dbCommand.CommandText = GetCommandText("RmpTextures", "[texture_id] TEXT, [md5] TEXT, [file_last_modified] INTEGER, [file_size] INTEGER");
            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task CreateDbRmpAssetGroupsTableIfNotExists(SqliteCommand dbCommand)
        {
            // asset_ids is a single TEXT column, so a group's members are stored in one string.
            dbCommand.CommandText = GetCommandText("RmpAssetGroups", "[GroupId] TEXT, [asset_ids] TEXT, [localLastModified] INTEGER");
            await dbCommand.ExecuteNonQueryAsync();
        }
        
        /// <summary>
        /// Built without GetCommandText, so it lacks the base Name, IsDeleted and related fields.
        /// Its [TeamID] spelling still matches the [TeamId] used in the queries, because SQLite
        /// names are case-insensitive. The messageId, path and serializedProperties columns are not
        /// selected by LoadSceneAssetModifications.
        /// </summary>
        private async Task CreateAssetsChangesTableIfNotExists(SqliteCommand dbCommand)
        {
            dbCommand.CommandText = 
                "CREATE TABLE IF NOT EXISTS [AssetChanges] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE, [Timestamp] INTEGER, [TeamID] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT, [ChangeUId] TEXT, [LocalTimestamp] INTEGER, [SyncTimestamp] INTEGER, [messageId] TEXT, [path] TEXT, [serializedProperties] TEXT, [property_change_base64] TEXT)";
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// fields is joined after a comma, so each caller here passes a non-empty column list.
        /// </summary>
        private string GetCommandText(string tableName, string? fields) =>
            $"CREATE TABLE IF NOT EXISTS [{tableName}] " +
            $"([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE, [Timestamp] INTEGER, {GetBaseFields()}, {fields});";

        /// <summary>
        /// Shared by RmpAssets, RmpTextures and RmpAssetGroups, so every one of them can be
        /// filtered by team, project, scene and asset.
        /// </summary>
        private string GetBaseFields() =>
            "[TeamId] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT, " +
            "[Name] TEXT, [CreatedBy] TEXT, [LastModified] INTEGER, [IsDeleted] BOOLEAN, [CreatedAt] INTEGER, [Operation] TEXT, " +
            "[LocalSyncTimestamp] INTEGER";

        /// <summary>
        /// Reads columns by position with the counter fi, which must track the 30-column SELECT
        /// lists above exactly. Index 0 is Id, 12 is LocalSyncTimestamp, 13 and 14 are skipped, and
        /// the last read is at 29. Inserting or reordering a selected column without changing the
        /// reads here shifts every later field.
        /// </summary>
        private RmpAsset ReadDbRmpAsset(SqliteDataReader dbReader)
        {
            var fi = 0;
            // Constructor arguments are evaluated before the initializer, so indices 0 and 1 (Id,
            // Timestamp) go to the constructor and the assignments below continue from 2 in
            // written order.
            var result = new DbRmpAsset(dbReader.GetInt64(fi++), dbReader.GetInt64(fi++))
            {
                team_id = TeamId.FromString(dbReader.GetString(fi++)),
                project_id = ProjectId.FromString(dbReader.GetString(fi++)),
                scene_id = SceneId.FromString(dbReader.GetString(fi++)),
                asset_id = AssetId.FromString(dbReader.GetString(fi++)),
                name = dbReader.GetString(fi++),
                created_by = GetSafeString(dbReader, fi++) is { } createdBy ? UserId.FromString(createdBy) : null,
                last_modified = dbReader.GetInt64(fi++)
            };

            // IsDeleted is applied through SetDeleted after construction, using index 9.
            result.SetDeleted(dbReader.GetBoolean(fi++));
            result.created_at = dbReader.GetInt64(fi++);
            result.operation = GetSafeString(dbReader, fi++);
            result.localSyncTimestamp = dbReader.GetInt64(fi++);

            // asset_reference, scene_asset_reference
            fi += 2;

            result.file_last_modified = dbReader.GetInt64(fi++);
            result.thumb_size_jpg = dbReader.GetInt32(fi++);
            result.thumb_size_png = dbReader.GetInt32(fi++);
            result.thumb_size_entities = dbReader.GetInt32(fi++);
            result.fbx_size = dbReader.GetInt32(fi++);
            result.asset_type = GetSafeString(dbReader, fi++);
            result.asset_subtype = GetSafeString(dbReader, fi++);
            // team_tags is stored as JSON text and deserialized with Newtonsoft into a list of
            // RmpTeamTag.
            result.team_tags = GetSafeString(dbReader, fi++) is { } teamTags ? JsonConvert.DeserializeObject<List<RmpTeamTag>>(teamTags) : null;
            result.take_metadata = GetSafeString(dbReader, fi++);
            result.clip_subtype = GetSafeString(dbReader, fi++);
            result.folder_id = FolderId.FromString(GetSafeString(dbReader, fi++));
            result.folder_path = GetSafeString(dbReader, fi++);
            result.temp_id = GetSafeString(dbReader, fi++);
            result.server_sync_ts = dbReader.GetInt64(fi++);
            // Final column at index 29, so fi is not incremented.
            result.localLastModified = dbReader.GetInt64(fi);

            return result;
        }

    }

}
