/*
 * Maps SQLite rows to scene objects and back for the scene persistence class, and supplies the
 * base type for schema migrations. Row readers walk columns by position, so each query feeding
 * them must select columns in the exact order read. The asset insert is split into a prepared
 * command built once per transaction and an execute step that refills every parameter per asset.
 * Migration.Migrate runs a subclass's OnMigrate inside one transaction, then logs it and stamps
 * the version before committing. FlatFilesToDbMigration imports a JSON scene file plus per-asset
 * diff files, and its AfterMigration deletes those files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Entities.Abstractions.Helper.IO;
using Entities.Connection;
using Entities.Persistence.Serializer;
using EntityTypes;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using System.IO;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Serializes Time values as their ToString text when used as a Newtonsoft converter.
        /// </summary>
        public class TimeConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((Time)value).ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotImplementedException();
            }

            public override bool CanConvert(Type objectType)
            {
                // Compares types exactly, so it is only picked for values whose type is Time
                // itself.
                return objectType == typeof(Time);
            }
        }
        #region Core Entities Operations  

        #region Load, Read

        /// <summary>
        /// Reads one texture row positionally: 0 Id, 1 Timestamp, 2 TeamId, 3 ProjectId, 4 SceneId,
        /// 5 AssetId, 6 Name, 7 CreatedBy, 8 LastModified, 9 IsDeleted, 10 CreatedAt, 11 Operation,
        /// 12 LocalSyncTimestamp, then 13 to 16 for texture_id, md5, file_last_modified and
        /// file_size. C# evaluates arguments and initializers left to right, so the ordinal++
        /// sequence follows source order. Only ProjectId and Operation tolerate NULL here.
        /// </summary>
        private RmpTexture ReadDbRmpTexture(SqliteDataReader dbReader)
        {
            int ordinal = 0;
            DbRmpTexture texture = new DbRmpTexture(
                dbReader.GetInt64(ordinal++), dbReader.GetInt64(ordinal++) /* Timestamp */
            )
            {
                team_id = TeamId.FromString(dbReader.GetString(ordinal++)),
                project_id = GetSafeString(dbReader, ordinal++) is { } project_id_str ? ProjectId.FromString(project_id_str) : null,
                scene_id = SceneId.FromString(dbReader.GetString(ordinal++)),
                asset_id = AssetId.FromString(dbReader.GetString(ordinal++)),

                name = dbReader.GetString(ordinal++),
                created_by = UserId.FromString(dbReader.GetString(ordinal++)),
                last_modified = dbReader.GetInt64(ordinal++)
            };
            texture.SetDeleted(dbReader.GetBoolean(ordinal++));
            texture.created_at = dbReader.GetInt64(ordinal++);
            texture.operation = GetSafeString(dbReader, ordinal++);
            texture.localSyncTimestamp = dbReader.GetInt64(ordinal++);

            texture.texture_id = dbReader.GetString(ordinal++);
            texture.md5 = dbReader.GetString(ordinal++);
            texture.file_last_modified = dbReader.GetInt64(ordinal++);
            texture.file_size = dbReader.GetInt32(ordinal++);
            return texture;
        }

        /// <summary>
        /// Same positional layout as the texture reader up to column 12, but here ProjectId is
        /// required while AssetId, Name and CreatedBy may be NULL. Group-specific columns follow
        /// from 13. The assets list is only used to look up the group's members.
        /// </summary>
        private RmpAssetGroup ReadDbRmpAssetGroup(SqliteDataReader dbReader, List<RmpAsset> assets)
        {
            int ordinal = 0;
            DbRmpAssetGroup group = new DbRmpAssetGroup(
                dbReader.GetInt64(ordinal++), dbReader.GetInt64(ordinal++) /* Timestamp */
            )
            {
                team_id = TeamId.FromString(dbReader.GetString(ordinal++)),
                project_id = ProjectId.FromString(dbReader.GetString(ordinal++)),
                scene_id = SceneId.FromString(dbReader.GetString(ordinal++)),
                asset_id = GetSafeString(dbReader, ordinal++) is { } assetId ? AssetId.FromString(assetId) : null,

                name = GetSafeString(dbReader, ordinal++),
                created_by = GetSafeString(dbReader, ordinal++) is { } created_by ? UserId.FromString(created_by) : null,
                last_modified = dbReader.GetInt64(ordinal++)
            };
            group.SetDeleted(dbReader.GetBoolean(ordinal++));
            group.created_at = dbReader.GetInt64(ordinal++);
            group.operation = GetSafeString(dbReader, ordinal++);
            group.localSyncTimestamp = dbReader.GetInt64(ordinal++);

            group.group_id = dbReader.GetString(ordinal++);
            // The column holds a JSON array of id strings, e.g. ["a","b"] becomes two AssetId
            // values in the same order.
            group.asset_ids = JsonConvert.DeserializeObject<List<string>>(dbReader.GetString(ordinal++)).Select(AssetId.FromString).ToList();
            // Matches each id against the supplied assets with equality on asset_id; unmatched ids
            // are dropped, so with asset_ids [A,B,C] and only A and C loaded, assets becomes [A,C]
            // while asset_ids keeps all three. Each lookup is a linear scan of the list.
            group.assets = group.asset_ids
                .Select(id => assets.Find(x => x.asset_id == id))
                .Where(x => x != null)
                .ToList();
            // Column 17 is the last one, so the ordinal is not advanced.
            group.localLastModified = dbReader.GetInt64(ordinal);
            return group;
        }

        /// <summary>
        /// Uses fixed ordinals 2 to 6 and does not read the first two columns. The payload column
        /// is Base64 text; its decoded bytes are deserialized by _dataSerializer, and text that is
        /// not valid Base64 makes Convert.FromBase64String throw FormatException.
        /// </summary>
        private SceneAssetModification ReadSceneAssetModification(SqliteDataReader dbReader)
        {
            var entityId = dbReader.GetString(2);
            var propertyId = dbReader.GetInt64(3);
            var valueHashCode = dbReader.GetInt32(4);
            var ts = dbReader.GetInt64(5);
            var data = dbReader.GetString(6);

            return new SceneAssetModification(entityId, propertyId, valueHashCode, ts, _dataSerializer.Deserialize<SerializedPropertyChange>(Convert.FromBase64String(data)));
        }
        #endregion

        #region Insert

        /// <summary>
        /// Builds a reusable insert bound to the caller's transaction; all parameters are declared
        /// with types before Prepare so the statement is compiled once and then refilled per asset.
        /// The caller owns the returned command and disposes it.
        /// </summary>
        private SqliteCommand CreateInsertRmpAssetCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
        {
            SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = transaction;               
            dbCommand.CommandType = CommandType.Text;
            // The trailing SELECT makes the scalar result the rowid the INSERT just created on
            // this connection. Each bracketed column pairs by position with one @ parameter, and
            // every name must match an entry added below.
            dbCommand.CommandText = @"INSERT INTO [RmpAssets] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, @asset_reference, @scene_asset_reference, @file_last_modified, @thumb_size_jpg, @thumb_size_png, @thumb_size_entities, @fbx_size, @asset_type, @asset_subtype, @team_tags, @take_metadata, @clip_subtype, @folder_id, @folder_path, @temp_id, @server_sync_ts, @localLastModified);SELECT last_insert_rowid(); " ;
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
            dbCommand.Prepare();  /* Prepared Statement */
            return dbCommand;
        }

        /// <summary>
        /// Fills every parameter on each call so no value carries over from the previous asset,
        /// then runs the insert and wraps the input in a DbRmpAsset carrying the new rowid.
        /// team_id, project_id, scene_id and asset_id are dereferenced directly, so they must be
        /// set.
        /// </summary>
        private async Task<DbRmpAsset> ExecuteInsertRmpAssetAsync(SqliteCommand dbCommand, RmpAsset rmpAsset, long? concurrencyTimestamp = null)
        {
            // Without a supplied timestamp each insert gets the current UTC tick count; callers
            // inserting a batch pass one value so all rows share it.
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
            // Both reference columns are written as NULL on every insert through this path.
            dbCommand.Parameters["@asset_reference"].Value = DBNull.Value;
            dbCommand.Parameters["@scene_asset_reference"].Value = DBNull.Value;
            dbCommand.Parameters["@file_last_modified"].Value = rmpAsset.file_last_modified;
            dbCommand.Parameters["@thumb_size_jpg"].Value = rmpAsset.thumb_size_jpg;
            dbCommand.Parameters["@thumb_size_png"].Value = rmpAsset.thumb_size_png;
            dbCommand.Parameters["@thumb_size_entities"].Value = rmpAsset.thumb_size_entities;
            dbCommand.Parameters["@fbx_size"].Value = rmpAsset.fbx_size;
            dbCommand.Parameters["@server_sync_ts"].Value = rmpAsset.server_sync_ts;
            dbCommand.Parameters["@localLastModified"].Value = rmpAsset.localLastModified;
            // Tags are stored as JSON text, or NULL when absent.
            dbCommand.Parameters["@team_tags"].Value = rmpAsset.team_tags is null ? DBNull.Value : JsonConvert.SerializeObject(rmpAsset.team_tags);
            dbCommand.Parameters
                .SafeSetValue("@createdBy", rmpAsset.created_by?.Value)
                .SafeSetValue("@operation", rmpAsset.operation)
                .SafeSetValue("@asset_type", rmpAsset.asset_type)
                .SafeSetValue("@asset_subtype", rmpAsset.asset_subtype)
                .SafeSetValue("@take_metadata", rmpAsset.take_metadata)
                .SafeSetValue("@clip_subtype", rmpAsset.clip_subtype)
                .SafeSetValue("@folder_id", rmpAsset.folder_id?.Value)
                .SafeSetValue("@folder_path", rmpAsset.folder_path)
                .SafeSetValue("@temp_id", rmpAsset.temp_id);

            // SQLite integers come back as Int64, which is why the boxed scalar is cast to long.
            // The input asset itself is not modified; a copy is returned.
            return DbRmpAsset.FromRmpAsset((long)(await dbCommand.ExecuteScalarAsync()), concurrencyTimestamp.Value, rmpAsset);
        }

        #endregion

        #endregion

        /// <summary>
        /// Turns a NULL column into a null string instead of calling GetString on it.
        /// </summary>
        private static string GetSafeString(IDataRecord @this, int ordinal) => @this.IsDBNull(ordinal) ? null : @this.GetString(ordinal);

        /// <summary>
        /// An RmpAsset that also carries its table rowid and the concurrency timestamp it was
        /// written with.
        /// </summary>
        private sealed class DbRmpAsset : RmpAsset
        {
            /// <summary>
            /// Copies fields one by one, so a field added to RmpAsset is lost in the returned
            /// object unless it is also added here.
            /// </summary>
            public static DbRmpAsset FromRmpAsset(long id, long timestamp, RmpAsset rmpAsset)
            {
                DbRmpAsset asset = new DbRmpAsset(id, timestamp)
                {
                    team_id = rmpAsset.team_id,
                    project_id = rmpAsset.project_id,
                    scene_id = rmpAsset.scene_id,
                    asset_id = rmpAsset.asset_id,
                    name = rmpAsset.name,
                    created_by = rmpAsset.created_by,
                    last_modified = rmpAsset.last_modified,
                    is_deleted = rmpAsset.is_deleted,
                    created_at = rmpAsset.created_at,
                    operation = rmpAsset.operation,
                    localSyncTimestamp = rmpAsset.localSyncTimestamp,
                    file_last_modified = rmpAsset.file_last_modified,
                    thumb_size_jpg = rmpAsset.thumb_size_jpg,
                    thumb_size_png = rmpAsset.thumb_size_png,
                    thumb_size_entities = rmpAsset.thumb_size_entities,
                    fbx_size = rmpAsset.fbx_size,
                    asset_type = rmpAsset.asset_type,
                    asset_subtype = rmpAsset.asset_subtype,
                    team_tags = rmpAsset.team_tags,
                    take_metadata = rmpAsset.take_metadata,
                    clip_subtype = rmpAsset.clip_subtype,
                    folder_id = rmpAsset.folder_id,
                    folder_path = rmpAsset.folder_path,
                    temp_id = rmpAsset.temp_id,
                    server_sync_ts = rmpAsset.server_sync_ts,
                    localLastModified = rmpAsset.localLastModified
                };
                return asset;
            }

            public long Id { get; }

            public long Timestamp { get; internal set; }

            public DbRmpAsset(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Texture read from the database, carrying its rowid and timestamp; only the texture
        /// reader creates it.
        /// </summary>
        private sealed class DbRmpTexture : RmpTexture
        {
            public long Id { get; }

            public long Timestamp { get; internal set; }

            public DbRmpTexture(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Asset group read from the database, carrying its rowid and timestamp; only the group
        /// reader creates it.
        /// </summary>
        private sealed class DbRmpAssetGroup : RmpAssetGroup
        {
            public long Id { get; }

            public long Timestamp { get; internal set; }

            public DbRmpAssetGroup(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Base for schema migrations: a subclass supplies Version and OnMigrate, and may override
        /// Info and the two no-op hooks, which Migrate itself does not call.
        /// </summary>
        private abstract class Migration : IMigration
        {
            public abstract Version Version { get; }

            /// <summary>
            /// Text stored in the migration log entry; empty unless a subclass overrides it.
            /// </summary>
            public virtual string Info => string.Empty;

            public virtual Task BeforeMigration(SQLiteScenePersistence persistence) => Task.CompletedTask;

            public virtual async Task Migrate(SQLiteScenePersistence persistence)
            {
                // Opens a connection of its own from the connection string, so nothing done in
                // OnMigrate is visible to other connections until Commit. If any step throws, the
                // transaction is disposed uncommitted and everything is rolled back.
                await using SqliteConnection dbConnection = new SqliteConnection(persistence._connectionString);
                await dbConnection.OpenAsync();
                await using SqliteTransaction dbTransaction = dbConnection.BeginTransaction();
                // This command is only used for the log and version writes; OnMigrate receives the
                // connection and transaction to create its own commands.
                await using SqliteCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = dbTransaction;
                
                await OnMigrate(persistence, dbConnection, dbTransaction);

                // Written after OnMigrate in the same transaction, so the stored version only
                // advances when the data migration succeeded.
                await persistence.InsertMigrationLog(dbCommand, GetType(), Info);
                await persistence.AddOrUpdateInfoWithKey(dbCommand, VERSION_KEY, Version.ToString());
                dbTransaction.Commit();
            }

            public abstract Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction);

            public virtual Task AfterMigration(SQLiteScenePersistence persistence) => Task.CompletedTask;
        }

        private partial class FlatFilesToDbMigration : Migration
        {
            /// <summary>
            /// Label stored in the migration log for this step.
            /// </summary>
            public override string Info => "Upgrade from flat files.";

            public override Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                return MigrateSceneIfApplicable(persistence, dbConnection, transaction);
            }

            /// <summary>
            /// Removes the flat files left after the import. Each delete swallows its own failure,
            /// so one locked file neither stops the rest nor fails the migration.
            /// </summary>
            public override Task AfterMigration(SQLiteScenePersistence persistence)
            {
                foreach (string file in Directory.GetFiles(persistence._scenePath, "*.data.diff"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // File.Delete does not throw when the file is already gone, so a scene without
                    // a JSON file passes through quietly.
                    File.Delete(Path.Combine(persistence._scenePath, $"{persistence._sceneId}.json"));
                }
                catch
                {
                }

                return Task.CompletedTask;
            }

            /// <summary>
            /// Imports the flat-file scene: assets first, each followed by its diff changes, then
            /// asset groups, all through commands bound to the migration transaction.
            /// </summary>
            private async Task MigrateSceneIfApplicable(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction tx)
            {
                // One tick value taken up front stamps every asset, change and group row of this
                // import.
                long concurrencyTimestamp = DateTime.UtcNow.Ticks;

                string sceneFile = Path.Combine(persistence._scenePath, $"{persistence._sceneId}.json");

                // No scene file means nothing to import; Migrate still writes the log entry and
                // version.
                if (!File.Exists(sceneFile))
                {
                    return;
                }

                JsonDataSerializer jsonDataSerializer = new JsonDataSerializer(Formatting.Indented, usePrivateResolver: true);
                byte[] sceneBytes = await IOHelper.ReadFileBytesAsync(sceneFile);
                SceneData data = jsonDataSerializer.Deserialize<SceneData>(sceneBytes);

                // Each command is prepared once for the whole loop and disposed when this method
                // returns.
                await using SqliteCommand insertRmpAssetCommand = persistence.CreateInsertRmpAssetCommand(dbConnection, tx);
                await using SqliteCommand assetChangeCommand = CreateAssetChangeCommand(dbConnection, tx);
                await using SqliteCommand insertRmpAssetGroupCommand = CreateInsertRmpAssetGroupCommand(dbConnection, tx);
                foreach (RmpAsset rmpAsset in data.sceneAssets)
                {
                    // Overwrites the ids read from JSON so every imported row belongs to this
                    // persistence's team, project and scene.
                    rmpAsset.team_id = persistence._teamId;
                    rmpAsset.project_id = persistence._projectId;
                    rmpAsset.scene_id = persistence._sceneId;

                    // The returned DbRmpAsset is not needed here; only the row matters.
                    await persistence.ExecuteInsertRmpAssetAsync(insertRmpAssetCommand, rmpAsset, concurrencyTimestamp);

                    // The asset's changes live beside the scene, named from the asset id's string
                    // form followed by .data.diff; assets without such a file get no change rows.
                    string diffFile = Path.Combine(persistence._scenePath, $"{rmpAsset.asset_id}.data.diff");
                    if (!File.Exists(diffFile))
                    {
                        continue;
                    }

                    SceneAssetModifications changes = await SceneAssetModifyPersistence.LoadSceneAssetChanges(diffFile);

                    foreach (SceneAssetModification sceneAssetModification in changes.assetChanges)
                    {
                        // Each recorded modification becomes one row tied to the asset, all
                        // sharing the import timestamp.
                        await ExecuteInsertAssetChangeAsync(
                            persistence._teamId,
                            persistence._projectId,
                            persistence._sceneId,
                            rmpAsset.asset_id,
                            assetChangeCommand,
                            concurrencyTimestamp,
                            sceneAssetModification,
                            persistence._dataSerializer);
                    }

                }

                // Groups are inserted only after every asset and its changes have been written.
                foreach (RmpAssetGroup group in data.sceneAssetGroups)
                {
                    group.team_id = persistence._teamId;
                    group.project_id = persistence._projectId;
                    group.scene_id = persistence._sceneId;

                    await ExecuteInsertRmpAssetGroupAsync(insertRmpAssetGroupCommand, group, concurrencyTimestamp);
                }
            }
        }
    }
}
