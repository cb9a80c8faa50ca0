/*
 * Defines the schema migrations for the SQLite scene store, each tagged with a Version. The first
 * migration builds prepared insert commands for assets, asset groups and asset changes, bound to
 * one transaction, and fills their named parameters from model objects, one row per execute. Later
 * migrations work on the caller's connection and transaction: they add a Status column to asset
 * changes, rebuild that table with an autoincrement Id and a uniqueness rule, record the highest
 * known sync timestamp as an info entry, and add an Index column. Every command is attached to the
 * supplied transaction, so its changes commit or roll back together with that transaction. The
 * insert helpers reuse one command across many rows, so they reassign every parameter on each
 * call.
 */
#pragma warning disable IDE0079
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable IDE0090 // Use 'new(...)'
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Entities.Animation.ClipPlayer;
using Entities.Persistence.Serializer;
using Microsoft.Data.Sqlite;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence
    {
        private partial class FlatFilesToDbMigration : Migration
        {
            public override Version Version { get; } = new Version(1, 0);

            /// <summary>
            /// Builds the asset insert once per transaction. Its 29 parameters are declared with
            /// types but no values; ExecuteInsertRmpAssetAsync fills them by name before each
            /// execute. Prepare compiles the statement so that repeated executes reuse it.
            /// </summary>
            private SqliteCommand CreateInsertRmpAssetCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                var dbCommand = dbConnection.CreateCommand();
                // Microsoft.Data.Sqlite requires a command on a connection with an open
                // transaction to reference that transaction; without this line, executing the
                // command throws.
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                // The column list and the VALUES list must stay aligned in count and order. A new
                // column needs an entry here, a typed parameter below and an assignment in
                // ExecuteInsertRmpAssetAsync.
                dbCommand.CommandText = @"INSERT INTO [RmpAssets] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, @asset_reference, @scene_asset_reference, @file_last_modified, @thumb_size_jpg, @thumb_size_png, @thumb_size_entities, @fbx_size, @asset_type, @asset_subtype, @team_tags, @take_metadata, @clip_subtype, @folder_id, @folder_path, @temp_id, @server_sync_ts, @localLastModified);";
                dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@teamId", SqliteType.Text);
                dbCommand.Parameters.Add("@projectId", SqliteType.Text);
                dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
                dbCommand.Parameters.Add("@assetId", SqliteType.Text);
                dbCommand.Parameters.Add("@name", SqliteType.Text);
                dbCommand.Parameters.Add("@createdBy", SqliteType.Text);
                dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
                dbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
                dbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
                dbCommand.Parameters.Add("@operation", SqliteType.Text);
                dbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@asset_reference", SqliteType.Text);
                dbCommand.Parameters.Add("@scene_asset_reference", SqliteType.Text);
                dbCommand.Parameters.Add("@file_last_modified", SqliteType.Integer);
                dbCommand.Parameters.Add("@thumb_size_jpg", SqliteType.Integer);
                dbCommand.Parameters.Add("@thumb_size_png", SqliteType.Integer);
                dbCommand.Parameters.Add("@thumb_size_entities", SqliteType.Integer);
                dbCommand.Parameters.Add("@fbx_size", SqliteType.Integer);
                dbCommand.Parameters.Add("@asset_type", SqliteType.Text);
                dbCommand.Parameters.Add("@asset_subtype", SqliteType.Text);
                dbCommand.Parameters.Add("@team_tags", SqliteType.Text);
                dbCommand.Parameters.Add("@take_metadata", SqliteType.Text);
                dbCommand.Parameters.Add("@clip_subtype", SqliteType.Text);
                dbCommand.Parameters.Add("@folder_id", SqliteType.Text);
                dbCommand.Parameters.Add("@folder_path", SqliteType.Text);
                dbCommand.Parameters.Add("@temp_id", SqliteType.Text);
                dbCommand.Parameters.Add("@server_sync_ts", SqliteType.Integer);
                dbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);
                dbCommand.Prepare();
                return dbCommand;
            }

            /// <summary>
            /// Builds the AssetChanges insert in the same way: 12 typed parameters, prepared once
            /// and filled per row by ExecuteInsertAssetChangeAsync. The transaction is passed as
            /// tx, with the same binding requirement as the asset command.
            /// </summary>
            private SqliteCommand CreateAssetChangeCommand(SqliteConnection dbConnection, SqliteTransaction tx)
            {
                var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = tx;
                dbCommand.CommandType = CommandType.Text;
                // The twelve columns pair up by position with the twelve parameters in the VALUES
                // list.
                dbCommand.CommandText = "INSERT INTO [AssetChanges] ([Timestamp], [TeamId], " +
                                        "[ProjectId], [SceneId], [AssetId], [ChangeUId], [LocalTimestamp], [SyncTimestamp]" +
                                        ", [messageId], [path], [serializedProperties], [property_change_base64]) " +
                                        "VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @changeUId, " +
                                        "@localTimestamp, @syncTimestamp, @messageId, @path, @serializedProperties, @property_change_base64)";
                dbCommand.Parameters.Clear();
                dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@teamId", SqliteType.Text);
                dbCommand.Parameters.Add("@projectId", SqliteType.Text);
                dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
                dbCommand.Parameters.Add("@assetId", SqliteType.Text);
                dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
                dbCommand.Parameters.Add("@localTimestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@messageId", SqliteType.Text);
                dbCommand.Parameters.Add("@path", SqliteType.Text);
                dbCommand.Parameters.Add("@serializedProperties", SqliteType.Text);
                dbCommand.Parameters.Add("@property_change_base64", SqliteType.Text);
                dbCommand.Prepare();
                return dbCommand;
            }

            /// <summary>
            /// Builds the group insert with 15 parameters. It shares the header columns of
            /// RmpAssets from Timestamp through LocalSyncTimestamp, plus localLastModified, and
            /// adds GroupId and asset_ids.
            /// </summary>
            private SqliteCommand CreateInsertRmpAssetGroupCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"INSERT INTO [RmpAssetGroups] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [GroupId], [asset_ids], [localLastModified]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, @groupId, @asset_ids, @localLastModified);";
                dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@teamId", SqliteType.Text);
                dbCommand.Parameters.Add("@projectId", SqliteType.Text);
                dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
                dbCommand.Parameters.Add("@assetId", SqliteType.Text);
                dbCommand.Parameters.Add("@name", SqliteType.Text);
                dbCommand.Parameters.Add("@createdBy", SqliteType.Text);
                dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
                dbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
                dbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
                dbCommand.Parameters.Add("@operation", SqliteType.Text);
                dbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@groupId", SqliteType.Text);
                dbCommand.Parameters.Add("@asset_ids", SqliteType.Text);
                dbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);
                dbCommand.Prepare();
                return dbCommand;
            }

            /// <summary>
            /// Fills the command and executes it; the task yields the affected row count. Parameter
            /// values stay on the command between executes, so all 29 parameters are reassigned
            /// here and nothing carries over from the previous asset.
            /// </summary>
            private Task<int> ExecuteInsertRmpAssetAsync(SqliteCommand dbCommand, RmpAsset rmpAsset, long? concurrencyTimestamp = default)
            {
                // With no caller value, the timestamp is the current UTC time in ticks
                // (100-nanosecond units), taken at the moment of the call. A caller that passes
                // one value for a whole batch gives all those rows the same [Timestamp].
                concurrencyTimestamp ??= DateTime.UtcNow.Ticks;
                dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp.Value;
                dbCommand.Parameters["@teamId"].Value = rmpAsset.team_id.Value;
                dbCommand.Parameters["@projectId"].Value = rmpAsset.project_id.Value;
                dbCommand.Parameters["@sceneId"].Value = rmpAsset.scene_id.Value;
                dbCommand.Parameters["@assetId"].Value = rmpAsset.asset_id.Value;
                dbCommand.Parameters["@name"].Value = rmpAsset.name;
                dbCommand.Parameters["@lastModified"].Value = rmpAsset.last_modified;
                dbCommand.Parameters["@isDeleted"].Value = rmpAsset.is_deleted;
                dbCommand.Parameters["@createdAt"].Value = rmpAsset.created_at;
                dbCommand.Parameters["@localSyncTimestamp"].Value = rmpAsset.localSyncTimestamp;

                // Both reference columns are written as NULL for every asset, whatever the model
                // holds.
                dbCommand.Parameters["@asset_reference"].Value = DBNull.Value;
                dbCommand.Parameters["@scene_asset_reference"].Value = DBNull.Value;
                dbCommand.Parameters["@file_last_modified"].Value = rmpAsset.file_last_modified;
                dbCommand.Parameters["@thumb_size_jpg"].Value = rmpAsset.thumb_size_jpg;
                dbCommand.Parameters["@thumb_size_png"].Value = rmpAsset.thumb_size_png;
                dbCommand.Parameters["@thumb_size_entities"].Value = rmpAsset.thumb_size_entities;
                dbCommand.Parameters["@fbx_size"].Value = rmpAsset.fbx_size;
                dbCommand.Parameters["@server_sync_ts"].Value = rmpAsset.server_sync_ts;
                dbCommand.Parameters["@localLastModified"].Value = rmpAsset.localLastModified;
                // Tags are stored as a JSON string. A null collection becomes a database NULL, not
                // the text "null" that SerializeObject would return.
                dbCommand.Parameters["@team_tags"].Value = rmpAsset.team_tags != null ? (object)Newtonsoft.Json.JsonConvert.SerializeObject(rmpAsset.team_tags) : DBNull.Value;
                // The ?. on created_by and folder_id turns a missing id object into null before
                // SafeSetValue receives it.
                dbCommand.Parameters.SafeSetValue("@createdBy", rmpAsset.created_by?.Value)
                         .SafeSetValue("@operation", rmpAsset.operation)
                         .SafeSetValue("@asset_type", rmpAsset.asset_type)
                         .SafeSetValue("@asset_subtype", rmpAsset.asset_subtype)
                         .SafeSetValue("@take_metadata", rmpAsset.take_metadata)
                         .SafeSetValue("@clip_subtype", rmpAsset.clip_subtype)
                         .SafeSetValue("@folder_id", rmpAsset.folder_id?.Value)
                         .SafeSetValue("@folder_path", rmpAsset.folder_path)
                         .SafeSetValue("@temp_id", rmpAsset.temp_id);
                // The task is returned unawaited. The next row's values overwrite these same
                // parameters, so a caller should wait for this execute to finish before reusing
                // the command.
                return dbCommand.ExecuteNonQueryAsync();
            }

            /// <summary>
            /// Writes one change record. The team, project, scene and asset ids come from the
            /// caller, not from the modification, and the concurrency timestamp is required here,
            /// unlike in the asset insert.
            /// </summary>
            private Task<int> ExecuteInsertAssetChangeAsync(TeamId teamId,
                                                            ProjectId projectId,
                                                            SceneId sceneId,
                                                            AssetId assetId,
                                                            SqliteCommand dbCommand,
                                                            long concurrencyTimestamp,
                                                            SceneAssetModification sceneAssetModification,
                                                            IDataSerializer dataSerializer)
            {
                dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
                dbCommand.Parameters["@teamId"].Value = teamId.Value;
                dbCommand.Parameters["@projectId"].Value = projectId.Value;
                dbCommand.Parameters["@sceneId"].Value = sceneId.Value;
                dbCommand.Parameters["@assetId"].Value = assetId.Value;
                dbCommand.Parameters["@changeUId"].Value = sceneAssetModification.id;
                dbCommand.Parameters["@localTimestamp"].Value = sceneAssetModification.timestamp;
                dbCommand.Parameters["@syncTimestamp"].Value = sceneAssetModification.syncTimestamp;
                dbCommand.Parameters["@messageId"].Value = sceneAssetModification.propertyChange.messageID;
                dbCommand.Parameters["@path"].Value = sceneAssetModification.propertyChange.path;
                string serializedProperties;
                try
                {
                    // Produces single-line JSON of the property values, with TimeConverter added
                    // to the converter list. This readable copy sits beside the binary copy
                    // written below.
                    serializedProperties = Newtonsoft.Json.JsonConvert.SerializeObject(sceneAssetModification.propertyChange.ReadValues(), Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonSerializerSettings()
                    {
                        Converters = new List<Newtonsoft.Json.JsonConverter>()
                        {
                            new TimeConverter()
                        }
                    });
                }
                catch (Exception e)
                {
                    // A failure while reading or serializing the values does not stop the
                    // migration. The column gets "ERROR: " followed by the exception text, and the
                    // Base64 copy is still written.
                    serializedProperties = $"ERROR: {e}";
                }

                dbCommand.Parameters["@serializedProperties"].Value = serializedProperties;
                // The property change is serialized by dataSerializer and Base64-encoded to fit
                // the TEXT column; for example, bytes 01 02 03 become "AQID". Exceptions here are
                // not caught, so they propagate before the execute runs.
                dbCommand.Parameters["@property_change_base64"].Value = Convert.ToBase64String(dataSerializer.Serialize(sceneAssetModification.propertyChange));

                return dbCommand.ExecuteNonQueryAsync();
            }

            /// <summary>
            /// Fills the group insert. All 15 parameters are reassigned on every call, and the
            /// caller must supply the concurrency timestamp.
            /// </summary>
            private Task<int> ExecuteInsertRmpAssetGroupAsync(SqliteCommand dbCommand, RmpAssetGroup rmpAssetGroup, long concurrencyTimestamp)
            {
                dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
                dbCommand.Parameters["@teamId"].Value = rmpAssetGroup.team_id.Value;
                dbCommand.Parameters["@projectId"].Value = rmpAssetGroup.project_id.Value;
                dbCommand.Parameters["@sceneId"].Value = rmpAssetGroup.scene_id.Value;
                // The ?. on asset_id and created_by passes null to SafeSetValue when the id object
                // is absent.
                dbCommand.Parameters.SafeSetValue("@assetId", rmpAssetGroup.asset_id?.Value)
                         .SafeSetValue("@name", rmpAssetGroup.name)
                         .SafeSetValue("@createdBy", rmpAssetGroup.created_by?.Value)
                         .SafeSetValue("@operation", rmpAssetGroup.operation);

                dbCommand.Parameters["@lastModified"].Value = rmpAssetGroup.last_modified;
                dbCommand.Parameters["@isDeleted"].Value = rmpAssetGroup.is_deleted;
                dbCommand.Parameters["@createdAt"].Value = rmpAssetGroup.created_at;
                dbCommand.Parameters["@localSyncTimestamp"].Value = rmpAssetGroup.localSyncTimestamp;

                dbCommand.Parameters["@groupId"].Value = rmpAssetGroup.group_id;

                // asset_ids is stored as JSON text. A null list would be written as the string
                // "null", not as a database NULL.
                dbCommand.Parameters["@asset_ids"].Value = Newtonsoft.Json.JsonConvert.SerializeObject(rmpAssetGroup.asset_ids);
                dbCommand.Parameters["@localLastModified"].Value = rmpAssetGroup.localLastModified;

                return dbCommand.ExecuteNonQueryAsync();
            }
        }

        private class Version_1_1 : Migration
        {
            public override Version Version { get; } = new Version(1, 1);

            /// <summary>
            /// Adds a Status column and backfills it from the two timestamps. The persistence
            /// argument is not used.
            /// </summary>
            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                var cmd = dbConnection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;
                // The three statements run in order in one command, so the column exists before
                // the updates. For example, sync 500 with local 400 gets 1000, and sync 300 with
                // local 400 gets 0. A row where either timestamp is NULL matches neither
                // comparison and keeps Status NULL.
                cmd.CommandText = @"ALTER TABLE [AssetChanges] ADD COLUMN [Status] INTEGER;
                                           UPDATE [AssetChanges] SET Status = 1000 WHERE [SyncTimestamp] >= [LocalTimestamp];
                                           UPDATE [AssetChanges] SET Status = 0 WHERE [SyncTimestamp] < [LocalTimestamp];";
                await cmd.ExecuteNonQueryAsync();
            }
        }

        private class Version_1_2 : Migration
        {
            public override Version Version { get; } = new Version(1, 2);

            /// <summary>
            /// Rebuilds AssetChanges, because SQLite's ALTER TABLE cannot add a primary key or a
            /// table-level UNIQUE constraint to an existing table.
            /// </summary>
            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                var cmd = dbConnection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;
                // The old table is renamed, the new one created, rows copied and the old table
                // dropped. INSERT ... SELECT * copies by position, so the old table must supply
                // exactly these 16 columns in this order. If any two rows share the five-column
                // unique key, the copy fails, and the migration fails with it.
                cmd.CommandText = @"PRAGMA foreign_keys = off;
                                         ALTER TABLE [AssetChanges] RENAME TO [AssetChanges_OLD];
                                         CREATE TABLE [AssetChanges] (
                                            [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                                            [Timestamp] INTEGER,
                                            [TeamID] TEXT,
                                            [ProjectId] TEXT,
                                            [SceneId] TEXT,
                                            [AssetId] TEXT,
                                            [ChangeUId] TEXT,
                                            [LocalTimestamp] INTEGER,
                                            [SyncTimestamp] INTEGER,
                                            [messageId] TEXT,
                                            [path] TEXT,
                                            [serializedProperties] TEXT,
                                            [property_change_base64] TEXT,
                                            [Status] INTEGER,
                                            UNIQUE([TeamID], [ProjectId], [SceneId], [AssetId], [ChangeUId])
                                         );
                                         INSERT INTO [AssetChanges] SELECT * FROM [AssetChanges_OLD];
                                         DROP TABLE [AssetChanges_OLD];
                                         PRAGMA foreign_keys = on; ";
                await cmd.ExecuteNonQueryAsync();
            }
        }

        private class Version_1_3 : Migration
        {
            public override Version Version { get; } = new Version(1, 3);

            /// <summary>
            /// Seeds the stored sync timestamp from the data already present in both tables.
            /// </summary>
            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                // Each inner MAX ignores NULLs and yields one row, UNION merges the two rows, and
                // the outer MAX picks the larger. For example, 700 from RmpAssets and 900 from
                // AssetChanges give 900. If both tables are empty or hold only NULLs, the result
                // is NULL.
                dbCommand.CommandText = @"SELECT MAX(sync_ts) FROM (
                                          SELECT MAX([server_sync_ts]) AS sync_ts FROM [RmpAssets]
                                          UNION
                                          SELECT MAX([SyncTimestamp]) AS sync_ts FROM [AssetChanges])";
                var syncTimestamp = await dbCommand.ExecuteScalarAsync();
                // A SQL NULL comes back as DBNull, and both null and DBNull store a null value
                // under SYNC_TIMESTAMP_KEY. Microsoft.Data.Sqlite returns SQLite integers as long,
                // which makes the cast valid. "F0" writes the number without decimals, so 900
                // becomes "900". The same command, already bound to the transaction, is handed to
                // the helper.
                await persistence.AddOrUpdateInfoWithKey(dbCommand, SYNC_TIMESTAMP_KEY, syncTimestamp == null || syncTimestamp == DBNull.Value ? null : ((long)syncTimestamp).ToString("F0"));
            }
        }

        private class Version_1_4 : Migration
        {
            public override Version Version { get; } = new Version(1, 4);

            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                // Adds the Index column and sets it to 0 on every existing row, so no migrated row
                // keeps a NULL. Rows inserted later get whatever their own insert supplies.
                dbCommand.CommandText = @"ALTER TABLE [AssetChanges] ADD COLUMN [Index] INTEGER;
                                          UPDATE [AssetChanges] SET [Index] = 0;";

                await dbCommand.ExecuteNonQueryAsync();
            }
        }
    }
}
