/*
 * Records property changes to scene assets as rows in an AssetChanges table, and updates RmpAssets
 * and RmpTextures rows in SQLite under an optimistic concurrency check. Each public method opens
 * its own connection and transaction and builds one command that it reuses for every row in a
 * batch. It commits, and only then copies new timestamps onto the in-memory objects, so a failure
 * leaves those objects matching the stored rows. The concurrency token is the Timestamp column,
 * which holds DateTime.UtcNow.Ticks. Each update matches on the object's current Timestamp and
 * writes a fresh one, so a row changed elsewhere since it was read no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Entities.Persistence.Serializer;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Inserts every modification as Pending for one asset, then rewrites that asset's row, all
        /// in one transaction. If the row update fails its concurrency check, the exception leaves
        /// the transaction uncommitted, so the inserted change rows are discarded with it.
        /// </summary>
        public async Task AddSceneAssetModifications(RmpAsset rmpAsset, List<SceneAssetModification> sceneAssetModifications, long timestampInMilliseconds)
        {
            if (rmpAsset == null) throw new ArgumentNullException(nameof(rmpAsset));
            if (sceneAssetModifications == null) throw new ArgumentNullException(nameof(sceneAssetModifications));
            if (!(rmpAsset is DbRmpAsset dbRmpAsset)) throw new ArgumentException($"Argument must be of type {nameof(DbRmpAsset)}", nameof(dbRmpAsset));
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = CreateInsertAssetChangeCommand(dbConnection, tx);
            // One tick value is shared by every change row and the asset row written in this call,
            // so they all carry the same concurrency stamp.
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            foreach (var modification in sceneAssetModifications)
            {
                await ExecuteInsertAssetChangeAsync(dbRmpAsset.team_id, dbRmpAsset.project_id, dbRmpAsset.scene_id,
                                                    dbRmpAsset.asset_id, dbCommand, concurrencyTimestamp, modification,
                                                    SyncingStatus.Pending);
            }
            
            // Reuses the insert command, which is already bound to the transaction; UpdateRmpAsset
            // replaces its text and parameters. Both last-modified columns get
            // timestampInMilliseconds, and the two sync timestamps are written back unchanged from
            // the object.
            await UpdateRmpAsset(dbCommand, dbRmpAsset, concurrencyTimestamp, timestampInMilliseconds, timestampInMilliseconds, dbRmpAsset.localSyncTimestamp, dbRmpAsset.server_sync_ts);
            
            tx.Commit();

            // The object is updated only after Commit, so it keeps its old Timestamp if anything
            // above threw. Because it now holds the new Timestamp, the next update of this object
            // matches the stored row.
            dbRmpAsset.last_modified = timestampInMilliseconds;
            dbRmpAsset.localLastModified  = timestampInMilliseconds;
            dbRmpAsset.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Batch insert of change rows that may span several assets. Unlike the single-asset
        /// overload, it leaves the RmpAssets rows untouched.
        /// </summary>
        public async Task AddSceneAssetModifications(List<AssetModifications> assetsModifications, long timestampInMilliseconds)
        {
            if (assetsModifications == null) throw new ArgumentNullException(nameof(assetsModifications));
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = CreateInsertAssetChangeCommand(dbConnection, tx);
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            foreach (var assetsModification in assetsModifications)
            {
                // Throwing here, even partway through the list, skips Commit, so none of the rows
                // already inserted in this call are kept.
                if (!(assetsModification.Asset is DbRmpAsset dbRmpAsset)) throw new InvalidOperationException($"Asset in '{nameof(assetsModifications)}' must be of type {nameof(DbRmpAsset)}");
                var modification = assetsModification.Modification;
                await ExecuteInsertAssetChangeAsync(dbRmpAsset.team_id, dbRmpAsset.project_id, dbRmpAsset.scene_id,
                                                    dbRmpAsset.asset_id, dbCommand, concurrencyTimestamp, modification,
                                                    SyncingStatus.Pending);
            }
            tx.Commit();
        }
        
        /// <summary>
        /// Binds one modification onto a command built by CreateInsertAssetChangeCommand; the
        /// indexer lookups fail on a command without those named parameters. The returned task
        /// yields the rows affected. Callers await it before the next call, because the next call
        /// overwrites the same parameters.
        /// </summary>
        private Task<int> ExecuteInsertAssetChangeAsync(TeamId teamId, ProjectId projectId, SceneId sceneId,
                                                        AssetId assetId, SqliteCommand dbCommand, long concurrencyTimestamp,
                                                        SceneAssetModification sceneAssetModification,
                                                        SyncingStatus status)
        {
            // Value objects are unwrapped to their Value so they bind as plain text columns.
            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            dbCommand.Parameters["@teamId"].Value = teamId.Value;
            dbCommand.Parameters["@projectId"].Value = projectId.Value;
            dbCommand.Parameters["@sceneId"].Value = sceneId.Value;
            dbCommand.Parameters["@assetId"].Value = assetId.Value;
            dbCommand.Parameters["@changeUId"].Value = sceneAssetModification.id;
            dbCommand.Parameters["@localTimestamp"].Value = sceneAssetModification.timestamp;
            dbCommand.Parameters["@index"].Value = sceneAssetModification.Index;
            dbCommand.Parameters["@syncTimestamp"].Value = sceneAssetModification.syncTimestamp;
            dbCommand.Parameters["@messageId"].Value = sceneAssetModification.propertyChange.messageID;
            dbCommand.Parameters["@path"].Value = sceneAssetModification.propertyChange.path;
            string serializedProperties;
            // A failure to serialize the readable JSON form does not abort the insert. The column
            // then holds "ERROR: " followed by the exception text, and the binary form below is
            // still stored.
            try
            {
                serializedProperties = JsonConvert.SerializeObject(sceneAssetModification.propertyChange.ReadValues(),
                                                                   Formatting.None,
                                                                   new JsonSerializerSettings {Converters = new List<JsonConverter>{new TimeConverter()}});
            }
            catch (Exception e)
            {
                serializedProperties = $"ERROR: {e}";
            }
            dbCommand.Parameters["@serializedProperties"].Value =  serializedProperties;
            // The binary form comes from _dataSerializer and is stored as base64 text. Unlike the
            // JSON step, an exception here is not caught and propagates, which abandons the whole
            // transaction.
            dbCommand.Parameters["@property_change_base64"].Value = Convert.ToBase64String(_dataSerializer.Serialize(sceneAssetModification.propertyChange));
            dbCommand.Parameters["@status"].Value = (int) status;

            return dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds the plain insert command bound to the caller's transaction. It declares all
        /// fourteen typed parameters without values and prepares the command once, so each row only
        /// needs rebinding. The caller owns and disposes the returned command.
        /// </summary>
        private static SqliteCommand CreateInsertAssetChangeCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
        {
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = transaction;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"INSERT INTO [AssetChanges] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId], [LocalTimestamp], [Index], [SyncTimestamp], [messageId], [path], [serializedProperties], [property_change_base64], [Status]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @changeUId, @localTimestamp, @index, @syncTimestamp, @messageId, @path, @serializedProperties, @property_change_base64, @status)";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@teamId", SqliteType.Text); 
            dbCommand.Parameters.Add("@projectId", SqliteType.Text); 
            dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
            dbCommand.Parameters.Add("@assetId", SqliteType.Text);
            dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
            dbCommand.Parameters.Add("@localTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@index", SqliteType.Integer);
            dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@messageId", SqliteType.Text);
            dbCommand.Parameters.Add("@path", SqliteType.Text);
            dbCommand.Parameters.Add("@serializedProperties", SqliteType.Text);
            dbCommand.Parameters.Add("@property_change_base64", SqliteType.Text);
            dbCommand.Parameters.Add("@status", SqliteType.Integer);
            dbCommand.Prepare();
            return dbCommand;
        }

        /// <summary>
        /// Reconfigures an existing command in place as an upsert, leaving its connection and
        /// transaction as they were. On a clash with the five-column key of team, project, scene,
        /// asset and change id, only Timestamp, SyncTimestamp and Status are overwritten. The
        /// stored content, index and local timestamp of the first insert are kept.
        /// </summary>
        private static void PrepareInsertOrUpdateAssetChangeCommand(SqliteCommand dbCommand)
        {
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"INSERT INTO [AssetChanges] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId], [LocalTimestamp], [Index], [SyncTimestamp], [messageId], [path], [serializedProperties], [property_change_base64], [Status]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @changeUId, @localTimestamp, @index, @syncTimestamp, @messageId, @path, @serializedProperties, @property_change_base64, @status) ON CONFLICT ([TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId]) DO UPDATE SET [Timestamp] = @timestamp, [SyncTimestamp] = @syncTimestamp, [Status] = @status;";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@teamId", SqliteType.Text); 
            dbCommand.Parameters.Add("@projectId", SqliteType.Text); 
            dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
            dbCommand.Parameters.Add("@assetId", SqliteType.Text);
            dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
            dbCommand.Parameters.Add("@localTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@index", SqliteType.Integer);
            dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@messageId", SqliteType.Text);
            dbCommand.Parameters.Add("@path", SqliteType.Text);
            dbCommand.Parameters.Add("@serializedProperties", SqliteType.Text);
            dbCommand.Parameters.Add("@property_change_base64", SqliteType.Text);
            dbCommand.Parameters.Add("@status", SqliteType.Integer);
            dbCommand.Prepare();
        }
        
        /// <summary>
        /// This persistence always throws NotSupportedException here and performs no server-side
        /// sync merge.
        /// </summary>
        public Task<SceneAssetSyncedModifications> SyncSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> sceneAssetModifications, long lastSyncedTimestamp)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes one texture row in its own transaction. It throws
        /// SQLiteOptimisticConcurrencyException if the row's Timestamp no longer matches, and sets
        /// the object's Timestamp only after Commit.
        /// </summary>
        public async Task UpdateRmpTexture(RmpTexture rmpAsset)
        {
            if (!(rmpAsset is DbRmpTexture dbRmpTexture)) throw new ArgumentException($"Argument must be of type {nameof(DbRmpTexture)}", nameof(dbRmpTexture));
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            await UpdateRmpTexture(dbCommand, dbRmpTexture, concurrencyTimestamp);
            tx.Commit();
            dbRmpTexture.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Writes the asset's current field values in its own transaction, passing its own
        /// last-modified and sync timestamps through unchanged. Only Timestamp changes on the
        /// object afterwards.
        /// </summary>
        public async Task UpdateRmpAsset(RmpAsset rmpAsset)
        {
            if (!(rmpAsset is DbRmpAsset dbRmpAsset)) throw new ArgumentException($"Argument must be of type {nameof(DbRmpAsset)}", nameof(dbRmpAsset));
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            await UpdateRmpAsset(dbCommand, dbRmpAsset, concurrencyTimestamp, dbRmpAsset.last_modified, dbRmpAsset.localLastModified, dbRmpAsset.localSyncTimestamp, dbRmpAsset.server_sync_ts);
            tx.Commit();
            dbRmpAsset.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// This lighter update touches only the two last-modified columns and Timestamp. Besides
        /// the Timestamp match, the WHERE clause refuses to move either last-modified value
        /// backwards: a row holding LastModified 500 given 400 matches nothing, while 500 given 500
        /// or 600 updates.
        /// </summary>
        private SqliteCommand CreateMarkRmpAssetUpdatedCommand(SqliteConnection dbConnection, SqliteTransaction dbTransaction)
        {
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"UPDATE [RmpAssets] SET [LastModified] = @lastModified, [localLastModified] = @localLastModified, [Timestamp] = @timestamp WHERE [Id] = @id AND [Timestamp] = @originalTimestamp AND [LastModified] <= @lastModified AND [localLastModified] <= @localLastModified";
            dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@originalTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@id", SqliteType.Integer);
            return dbCommand;
        }
        
        /// <summary>
        /// Returns true only when exactly one row changed. A stale Timestamp, a newer stored
        /// last-modified value or an unknown Id all give false instead of an exception.
        /// </summary>
        private async Task<bool> ExecuteMarkRmpAssetUpdatedCommand(SqliteCommand dbCommand, DbRmpAsset dbRmpAsset, 
                                                                   long lastModified, long localLastModified,  long concurrencyTimestamp)
        {
            dbCommand.Parameters["@lastModified"].Value = lastModified;
            dbCommand.Parameters["@localLastModified"].Value = localLastModified;
            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            dbCommand.Parameters["@id"].Value = dbRmpAsset.Id;
            dbCommand.Parameters["@originalTimestamp"].Value = dbRmpAsset.Timestamp;
            return (await dbCommand.ExecuteNonQueryAsync()) == 1;
        }

        /// <summary>
        /// Stamps several assets with one last-modified value, used for both columns, in one
        /// transaction. Rows that fail the checks are skipped silently rather than aborting the
        /// batch. An empty list commits an empty transaction.
        /// </summary>
        public async Task MarkRmpAssetsUpdated(List<RmpAsset> rmpAssets, long lastModified)
        {
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = CreateMarkRmpAssetUpdatedCommand(dbConnection, tx);
            var assetsToUpdate = new List<DbRmpAsset>();
            
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            foreach (var rmpAsset in rmpAssets)
            {
                // A wrong item type throws before Commit, discarding any rows already marked in
                // this call.
                if(!(rmpAsset is DbRmpAsset dbRmpAsset)) throw new InvalidOperationException($"Item in '{nameof(rmpAssets)}' must be of type {nameof(DbRmpAsset)}");
                if((await ExecuteMarkRmpAssetUpdatedCommand(dbCommand, dbRmpAsset, lastModified, lastModified, concurrencyTimestamp)))
                {
                    assetsToUpdate.Add(dbRmpAsset);
                }
            }

            tx.Commit();
            // Only assets whose row actually changed get the new values in memory, and only after
            // Commit, so skipped assets keep their old Timestamp.
            foreach (var asset in assetsToUpdate)
            {
                asset.last_modified = lastModified;
                asset.localLastModified = lastModified;
                asset.Timestamp = concurrencyTimestamp;
            }
        }
        
        /// <summary>
        /// Overwrites nearly every column of one RmpAssets row from the object, with the timestamp
        /// columns taken from the arguments. Parameters are cleared first, so a command that
        /// carried insert parameters can be reused. The in-memory object is not changed here;
        /// callers do that after Commit.
        /// </summary>
        private async Task UpdateRmpAsset(SqliteCommand dbCommand, DbRmpAsset dbRmpAsset, long concurrencyTimestamp,
                                    long lastModified, long localLastModified, long localSyncTimestamp, long serverSyncTimestamp) 
        {
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"UPDATE [RmpAssets] SET [Name] = @name, [LastModified] = @lastModified, [IsDeleted] = @isDeleted, [Operation] = @operation, [LocalSyncTimestamp] = @localSyncTimestamp, [asset_reference] = @asset_reference, [scene_asset_reference] = @scene_asset_reference, [file_last_modified] = @file_last_modified, [thumb_size_jpg] = @thumb_size_jpg, [thumb_size_png] = @thumb_size_png, [thumb_size_entities] = @thumb_size_entities, [fbx_size] = @fbx_size, [asset_type] = @asset_type, [asset_subtype] = @asset_subtype, [team_tags] = @team_tags, [take_metadata] = @take_metadata, [clip_subtype] = @clip_subtype, [folder_id] = @folder_id, [folder_path] = @folder_path, [temp_id] = @temp_id, [server_sync_ts] = @server_sync_ts, [localLastModified] = @localLastModified, [Timestamp] = @timestamp WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";
            // AddWithValue infers each column's type from its value. Nullable fields are mapped to
            // DBNull so they store NULL rather than failing to bind.
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@name", dbRmpAsset.name);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@isDeleted", dbRmpAsset.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", dbRmpAsset.operation ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", localSyncTimestamp);
            // Both reference columns are set to NULL on every update, whatever the object holds.
            dbCommand.Parameters.AddWithValue("@asset_reference", DBNull.Value);
            dbCommand.Parameters.AddWithValue("@scene_asset_reference", DBNull.Value);
            dbCommand.Parameters.AddWithValue("@file_last_modified", dbRmpAsset.file_last_modified);
            dbCommand.Parameters.AddWithValue("@thumb_size_jpg", dbRmpAsset.thumb_size_jpg);
            dbCommand.Parameters.AddWithValue("@thumb_size_png", dbRmpAsset.thumb_size_png);
            dbCommand.Parameters.AddWithValue("@thumb_size_entities", dbRmpAsset.thumb_size_entities);
            dbCommand.Parameters.AddWithValue("@fbx_size", dbRmpAsset.fbx_size);
            dbCommand.Parameters.AddWithValue("@asset_type", dbRmpAsset.asset_type);
            dbCommand.Parameters.AddWithValue("@asset_subtype", dbRmpAsset.asset_subtype ?? (object)DBNull.Value);
            // team_tags is stored as JSON text when present and as NULL otherwise.
            dbCommand.Parameters.AddWithValue("@team_tags", dbRmpAsset.team_tags != null ? JsonConvert.SerializeObject(dbRmpAsset.team_tags) : (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@take_metadata", dbRmpAsset.take_metadata ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@clip_subtype", dbRmpAsset.clip_subtype ?? (object)DBNull.Value);
            // folder_id is a value object, so its Value is stored, or NULL when the id itself is
            // absent.
            dbCommand.Parameters.AddWithValue("@folder_id", dbRmpAsset.folder_id?.Value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@folder_path", dbRmpAsset.folder_path ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@temp_id", dbRmpAsset.temp_id ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@server_sync_ts", serverSyncTimestamp);
            dbCommand.Parameters.AddWithValue("@localLastModified", localLastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", dbRmpAsset.Id);
            // The object's current Timestamp is the token the row must still hold for the WHERE
            // clause to match.
            dbCommand.Parameters.AddWithValue("@originalTimestamp", dbRmpAsset.Timestamp);
            var rowsAffected = await dbCommand.ExecuteNonQueryAsync();
            // Zero rows means the Timestamp moved on or the Id is missing. Either way the caller's
            // transaction is left uncommitted when this throws.
            if (rowsAffected != 1)
            {
                throw new SQLiteOptimisticConcurrencyException();
            }
        }

        /// <summary>
        /// Same concurrency pattern as UpdateRmpAsset, but writes only the last-modified, deleted,
        /// operation, sync-timestamp and Timestamp columns of RmpTextures. All values except
        /// Timestamp come straight from the object.
        /// </summary>
        private async Task UpdateRmpTexture(SqliteCommand dbCommand, DbRmpTexture dbRmpTexture, long concurrencyTimestamp)
        {
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"UPDATE [RmpTextures] SET
                                     [LastModified] = @lastModified,
                                     [IsDeleted] = @isDeleted,
                                     [Operation] = @operation,
                                     [localSyncTimestamp] = @localSyncTimestamp,
                                     [Timestamp] = @timestamp
                                     WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@lastModified", dbRmpTexture.last_modified);
            dbCommand.Parameters.AddWithValue("@isDeleted", dbRmpTexture.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", dbRmpTexture.operation ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", dbRmpTexture.localSyncTimestamp);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", dbRmpTexture.Id);
            dbCommand.Parameters.AddWithValue("@originalTimestamp", dbRmpTexture.Timestamp);
            var rowsAffected = await dbCommand.ExecuteNonQueryAsync();
            // A Timestamp mismatch or unknown Id affects no row and throws, so the public caller
            // never reaches Commit.
            if (rowsAffected != 1)
            {
                throw new SQLiteOptimisticConcurrencyException();
            }
        }
    }
}
