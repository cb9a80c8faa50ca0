/*
 * Stores texture and asset-group records in SQLite and soft-deletes asset and texture rows under
 * optimistic concurrency. Each insert has two halves. A Create...Command method builds a prepared
 * INSERT with typed parameters bound to a transaction. The matching Execute...Async method fills
 * those parameters by name from a model, runs the statement, and wraps the returned row id and the
 * write's timestamp in a new Db entity. CreateRmpTextureEntryFromRecord drives that path for one
 * texture in its own connection and transaction, while the two Mark...Deleted methods update a row
 * only while its stored Timestamp equals the one held by the in-memory entity, then copy the new
 * timestamp back onto it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Texture = EntityTypes.Texture.Texture;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence
    {
        
                /// <summary>
                /// Inserts a texture row described by an existing RmpTexture record, with the file
                /// size and name supplied by the caller instead of taken from the record. The
                /// command must come from CreateInsertRmpTexturesCommand, since every value is
                /// assigned by name to a parameter created there. The returned entity carries the
                /// new row id and concurrencyTimestamp, which the soft-delete methods later need to
                /// address and check the row.
                /// </summary>
                private async Task<DbRmpTexture> ExecuteInsertRmpTextureOrphanAsync(SqliteCommand dbCommand, long textureFileSize, string fileName, RmpTexture rmpTexture, long concurrencyTimestamp)
                {
                    // The name written to the row and to the entity is the fileName argument, not
                    // rmpTexture.name.
                    string assetName = fileName;
            
                    // The same ticks value goes into the row here and into the returned entity
                    // below, which keeps the two in step for the Timestamp check in the update
                    // methods.
                    dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
                    // team_id and scene_id are read without a null-conditional, unlike asset_id,
                    // project_id and created_by in the chain below.
                    dbCommand.Parameters["@teamId"].Value = rmpTexture.team_id.Value;
                    dbCommand.Parameters["@sceneId"].Value = rmpTexture.scene_id.Value;
                    // SafeSetValue returns the collection, which lets the optional values be set
                    // in one chain.
                    dbCommand.Parameters.SafeSetValue("@assetId", rmpTexture.asset_id?.Value)
                        .SafeSetValue("@name", assetName)
                        .SafeSetValue("@projectId", rmpTexture.project_id?.Value)
                        .SafeSetValue("@createdBy", rmpTexture.created_by?.Value)
                        .SafeSetValue("@operation", rmpTexture.operation);
                    dbCommand.Parameters["@lastModified"].Value = rmpTexture.last_modified;
                    dbCommand.Parameters["@isDeleted"].Value = rmpTexture.is_deleted;
                    dbCommand.Parameters["@createdAt"].Value = rmpTexture.created_at;
                    dbCommand.Parameters["@localSyncTimestamp"].Value = rmpTexture.localSyncTimestamp;
            
                    // Texture Params
                    dbCommand.Parameters["@textureId"].Value = rmpTexture.texture_id;
                    dbCommand.Parameters["@md5"].Value = rmpTexture.md5;
                    dbCommand.Parameters["@file_last_modified"].Value = rmpTexture.file_last_modified;
                    // file_size comes from the textureFileSize argument, not from any size stored
                    // on the record.
                    dbCommand.Parameters["@file_size"].Value = textureFileSize;
                        
                    // The command's trailing SELECT last_insert_rowid() makes ExecuteScalarAsync
                    // return the new row's id, which SQLite reports as a 64-bit integer, hence the
                    // cast to long. The entity is only built once the insert has returned.
                    DbRmpTexture newEntity = new DbRmpTexture((long) await dbCommand.ExecuteScalarAsync(), concurrencyTimestamp)
                    {
                        // Standard Fields
                        team_id = rmpTexture.team_id,
                        project_id = rmpTexture.project_id,
                        scene_id = rmpTexture.scene_id,
                        asset_id = rmpTexture.asset_id,
                        name = assetName,
                        created_by = rmpTexture.created_by,
                        last_modified = rmpTexture.last_modified,
                        created_at = rmpTexture.created_at,
                        operation = rmpTexture.operation,
                        localSyncTimestamp = rmpTexture.localSyncTimestamp,
                        // Texture-specific fields
                        md5 = rmpTexture.md5,
                        texture_id = rmpTexture.texture_id,
                        file_last_modified = rmpTexture.file_last_modified,
                        file_size = textureFileSize
                    };
                    // SoftDelete pattern
                    newEntity.SetDeleted(rmpTexture.is_deleted);
                    return newEntity;            
                }
                /// <summary>
                /// Inserts a texture row for a Texture belonging to a parent asset. Team, scene,
                /// project, creator, operation, dates, deleted flag and file_last_modified come
                /// from the parent; texture_id and md5 come from the Texture; name and size come
                /// from the file at texture.pathToFile.
                /// </summary>
                private async Task<DbRmpTexture> ExecuteInsertRmpTextureAsync(SqliteCommand dbCommand, Texture texture, RmpAsset parentEntityRmp, long concurrencyTimestamp)
                {
                    // FileInfo.Length throws if the file does not exist, so the file must be present
                    // on disk.
                    string assetName = Path.GetFileName(texture!.pathToFile);
                    // Size in bytes of the file as it is on disk at this moment.
                    var filesize = new FileInfo(texture.pathToFile).Length;
            
                    dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
                    dbCommand.Parameters["@teamId"].Value = parentEntityRmp.team_id.Value;
                    dbCommand.Parameters["@sceneId"].Value = parentEntityRmp.scene_id.Value;
                    dbCommand.Parameters.SafeSetValue("@assetId", parentEntityRmp.asset_id?.Value)
                        .SafeSetValue("@name", assetName)
                        .SafeSetValue("@projectId", parentEntityRmp.project_id?.Value)
                        .SafeSetValue("@createdBy", parentEntityRmp.created_by?.Value)
                        .SafeSetValue("@operation", parentEntityRmp.operation);
                    dbCommand.Parameters["@lastModified"].Value = parentEntityRmp.last_modified;
                    dbCommand.Parameters["@isDeleted"].Value = parentEntityRmp.is_deleted;
                    dbCommand.Parameters["@createdAt"].Value = parentEntityRmp.created_at;
                    dbCommand.Parameters["@localSyncTimestamp"].Value = parentEntityRmp.localSyncTimestamp;
            
                    // Texture Params
                    dbCommand.Parameters["@textureId"].Value = texture.textureId;
                    dbCommand.Parameters["@md5"].Value = texture.md5;
                    // file_last_modified is taken from the parent asset rather than from the file
                    // on disk, even though the size above is read from disk.
                    dbCommand.Parameters["@file_last_modified"].Value = parentEntityRmp.file_last_modified;
                    dbCommand.Parameters["@file_size"].Value = filesize;
                        
                    // As in the orphan insert, the scalar result is the new row id; name and
                    // file_size here are the values derived from pathToFile above.
                    DbRmpTexture newEntity= new DbRmpTexture((long) await dbCommand.ExecuteScalarAsync(), concurrencyTimestamp)
                    {
                        // Standard Fields
                        team_id = parentEntityRmp.team_id,
                        project_id = parentEntityRmp.project_id,
                        scene_id = parentEntityRmp.scene_id,
                        asset_id = parentEntityRmp.asset_id,
                        name = assetName,
                        created_by = parentEntityRmp.created_by,
                        last_modified = parentEntityRmp.last_modified,
                        created_at = parentEntityRmp.created_at,
                        operation = parentEntityRmp.operation,
                        localSyncTimestamp = parentEntityRmp.localSyncTimestamp,
                        // Texture-specific fields
                        md5 = texture.md5,
                        texture_id = texture.textureId,
                        file_last_modified = parentEntityRmp.file_last_modified,
                        file_size = filesize,
                    };
                    // SoftDelete pattern
                    newEntity.SetDeleted(parentEntityRmp.is_deleted);
                    return newEntity;            
                }
        
        /// <summary>
        /// Validates an RmpTexture record, then inserts it as a new texture row in its own
        /// connection and transaction and returns the stored entity. The md5 and texture_id checks
        /// reject null and empty text, and the name check also rejects whitespace-only text such as
        /// "  ". Each check throws ArgumentException before any database work starts.
        /// </summary>
        public async Task<RmpTexture> CreateRmpTextureEntryFromRecord(RmpTexture rmpTexture, string localPathToFile)
        {
            if (string.IsNullOrEmpty(rmpTexture.md5))
            {
                throw new ArgumentException("md5 is empty or null");
            }
            if (string.IsNullOrEmpty(rmpTexture.texture_id))
            {
                throw new ArgumentException("texture_id is empty or null");
            }
            
            // name only has to be non-blank here; the stored name is later taken from
            // localPathToFile instead.
            if (string.IsNullOrWhiteSpace(rmpTexture.name))
            {
                throw new ArgumentException("No filename in texture asset");   
            }
            
            // Connect to SQLite
            await using var dbConnection = new SqliteConnection(this._connectionString);
            // Each call opens its own connection, so the transaction below covers only this one
            // insert.
            await dbConnection.OpenAsync();

            // Start transaction
            await using var tx = dbConnection.BeginTransaction();

            // Create insert command
            await using var insertRmpTextureCommand = CreateInsertRmpTexturesCommand(dbConnection, tx);

            // Execute it
            
            // timestamp is to identify concurrency issues
            long concurrencyTimestamp = DateTime.UtcNow.Ticks;
            
            // For a localPathToFile ending in "wood.png" the stored name is "wood.png", and
            // file_size is that file's length in bytes, so the file must exist locally when this
            // runs.
            var fileName = Path.GetFileName(localPathToFile);
            var creationSize = new FileInfo(localPathToFile).Length;
            // If the insert throws, Commit is never reached and disposing the uncommitted
            // transaction rolls it back, so no partial row remains.
            var returnTexture =
                await ExecuteInsertRmpTextureOrphanAsync(insertRmpTextureCommand, creationSize, fileName, rmpTexture, concurrencyTimestamp);

            // Commit and apply changes
            tx.Commit();

            // The result is a DbRmpTexture with Id and Timestamp set, which is the form
            // MarkTextureAssetDeleted requires.
            return returnTexture;
        }
        
        /// <summary>
        /// Soft-deletes an asset row by setting IsDeleted and LastModified; the row itself is kept.
        /// Only a DbRmpAsset carries the row Id and Timestamp needed to address the row, so any
        /// other RmpAsset is rejected with ArgumentException.
        /// </summary>
        public async Task MarkRmpAssetAsDeleted(RmpAsset rmpAsset, long lastModified)
        {
            if (rmpAsset is not DbRmpAsset dbRmpAsset)
            {
                throw new ArgumentException("Argument must be of type DbRmpAsset", nameof(dbRmpAsset));
            }

            // Connect to SQLite
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            // Start transaction
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            // New timestamp for this write, while the entity's current Timestamp serves as the
            // expected value in the WHERE clause.
            long concurrencyTimestamp = DateTime.UtcNow.Ticks;
            
            // Create command
            dbCommand.CommandType = System.Data.CommandType.Text;
            // The Timestamp condition stops the update from matching when another write changed
            // the row since this entity was read: with the entity holding 100 and the row now
            // holding 200, no row changes.
            dbCommand.CommandText =
            @"UPDATE [RmpAssets] SET
                [IsDeleted] = @isDeleted,
                [LastModified] = @lastModified,
                [Timestamp] = @timestamp
              WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";
            dbCommand.Parameters.AddWithValue("@isDeleted", true);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", dbRmpAsset.Id);
            dbCommand.Parameters.AddWithValue("@originalTimestamp", dbRmpAsset.Timestamp);

            // Execute command
            if (await dbCommand.ExecuteNonQueryAsync() != 1)
            {
                // Any count other than one, such as zero for a stale timestamp or an unknown Id,
                // throws before Commit, so the change is never committed.
                throw new SQLiteOptimisticConcurrencyException();
            }

            // Commit transaction
            tx.Commit();
            // Set only after Commit, so the entity matches the stored row and a later update
            // through it passes the Timestamp check; if anything above throws, the entity keeps
            // its old value.
            dbRmpAsset.Timestamp = concurrencyTimestamp;
        }
        /// <summary>
        /// Asset-group counterpart of the texture inserts, expecting a command from
        /// CreateInsertRmpAssetGroupCommand and returning a DbRmpAssetGroup with the new row id and
        /// concurrencyTimestamp.
        /// </summary>
        private async Task<DbRmpAssetGroup> ExecuteInsertRmpAssetGroupAsync(SqliteCommand dbCommand, RmpAssetGroup rmpAssetGroup, long concurrencyTimestamp)
        {
            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            // team_id, project_id and scene_id are all read without a null-conditional here; only
            // asset_id and created_by go through ?.Value.
            dbCommand.Parameters["@teamId"].Value = rmpAssetGroup.team_id.Value;
            dbCommand.Parameters["@projectId"].Value = rmpAssetGroup.project_id.Value;
            dbCommand.Parameters["@sceneId"].Value = rmpAssetGroup.scene_id.Value;
            dbCommand.Parameters.SafeSetValue("@assetId", rmpAssetGroup.asset_id?.Value)
                .SafeSetValue("@name", rmpAssetGroup.name)
                .SafeSetValue("@createdBy", rmpAssetGroup.created_by?.Value)
                .SafeSetValue("@operation", rmpAssetGroup.operation);

            dbCommand.Parameters["@lastModified"].Value = rmpAssetGroup.last_modified;
            dbCommand.Parameters["@isDeleted"].Value = rmpAssetGroup.is_deleted;
            dbCommand.Parameters["@createdAt"].Value = rmpAssetGroup.created_at;
            dbCommand.Parameters["@localSyncTimestamp"].Value = rmpAssetGroup.localSyncTimestamp;
            dbCommand.Parameters["@groupId"].Value = rmpAssetGroup.group_id;
            // Member ids are stored in one text column as a JSON array of each id's Value, so a
            // group of three ids becomes a three-element array. The returned entity keeps the
            // original asset_ids collection, not the JSON.
            dbCommand.Parameters["@asset_ids"].Value =
                JsonConvert.SerializeObject(rmpAssetGroup.asset_ids.Select(x => x.Value));
            dbCommand.Parameters["@localLastModified"].Value =  rmpAssetGroup.localLastModified;

            // Execute it
            DbRmpAssetGroup newEntity = new DbRmpAssetGroup((long) await dbCommand.ExecuteScalarAsync(), concurrencyTimestamp)
            {
                // Standard Fields
                team_id = rmpAssetGroup.team_id,
                project_id = rmpAssetGroup.project_id,
                scene_id = rmpAssetGroup.scene_id,
                asset_id = rmpAssetGroup.asset_id,
                name = rmpAssetGroup.name,
                created_by = rmpAssetGroup.created_by,
                last_modified = rmpAssetGroup.last_modified,
                created_at = rmpAssetGroup.created_at,
                operation = rmpAssetGroup.operation,
                localSyncTimestamp = rmpAssetGroup.localSyncTimestamp,
                // Group-specific fields
                group_id = rmpAssetGroup.group_id,
                asset_ids = rmpAssetGroup.asset_ids,
                localLastModified = rmpAssetGroup.localLastModified
            };
            // SoftDelete pattern
            newEntity.SetDeleted(rmpAssetGroup.is_deleted);
            return newEntity;
        }
        /// <summary>
        /// Builds the INSERT for RmpTextures on the caller's connection and transaction with
        /// parameters declared but left without values; the texture Execute methods fill them in by
        /// name.
        /// </summary>
        private SqliteCommand CreateInsertRmpTexturesCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
        {
            // Create command
            var command = dbConnection.CreateCommand();
            command.Transaction = transaction;
            command.CommandType = System.Data.CommandType.Text;
            // Sixteen columns map one-to-one onto sixteen parameters, and the appended SELECT
            // returns the row id of this insert on the same connection.
            command.CommandText =
                @"INSERT INTO [RmpTextures] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, @textureId, @md5, @file_last_modified, @file_size);SELECT last_insert_rowid();";
            // These names must match the ones used in both texture insert methods exactly; adding
            // a column means changing the SQL, this list and those methods together.
            command.Parameters.Add("@timestamp", SqliteType.Integer);
            command.Parameters.Add("@teamId", SqliteType.Text);
            command.Parameters.Add("@projectId", SqliteType.Text);
            command.Parameters.Add("@sceneId", SqliteType.Text);
            command.Parameters.Add("@assetId", SqliteType.Text);
            command.Parameters.Add("@name", SqliteType.Text);
            command.Parameters.Add("@createdBy", SqliteType.Text);
            command.Parameters.Add("@lastModified", SqliteType.Integer);
            command.Parameters.Add("@isDeleted", SqliteType.Integer);
            command.Parameters.Add("@createdAt", SqliteType.Integer);
            command.Parameters.Add("@operation", SqliteType.Text);
            command.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
            command.Parameters.Add("@textureId", SqliteType.Text);
            command.Parameters.Add("@md5", SqliteType.Text);
            command.Parameters.Add("@file_last_modified", SqliteType.Integer);
            command.Parameters.Add("@file_size", SqliteType.Integer);
            // Prepares the statement with its typed parameters before any values are assigned.
            command.Prepare();
            return command;
        }
        /// <summary>
        /// Builds the RmpAssetGroups INSERT in the same way, with fifteen columns mapped to fifteen
        /// named parameters that ExecuteInsertRmpAssetGroupAsync fills, and the same trailing
        /// SELECT for the new row id.
        /// </summary>
        private SqliteCommand CreateInsertRmpAssetGroupCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
        {
            // Create command
            var command = dbConnection.CreateCommand();
            command.Transaction = transaction;
            command.CommandType = System.Data.CommandType.Text;
            command.CommandText =
                @"INSERT INTO [RmpAssetGroups]
                                      ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp],
                                      [GroupId], [asset_ids], [localLastModified])
                                      VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp,
                                      @groupId, @asset_ids, @localLastModified);
                                      SELECT last_insert_rowid();";
            command.Parameters.Add("@timestamp", SqliteType.Integer);
            command.Parameters.Add("@teamId", SqliteType.Text);
            command.Parameters.Add("@projectId", SqliteType.Text);
            command.Parameters.Add("@sceneId", SqliteType.Text);
            command.Parameters.Add("@assetId", SqliteType.Text);
            command.Parameters.Add("@name", SqliteType.Text);
            command.Parameters.Add("@createdBy", SqliteType.Text);
            command.Parameters.Add("@lastModified", SqliteType.Integer);
            command.Parameters.Add("@isDeleted", SqliteType.Integer);
            command.Parameters.Add("@createdAt", SqliteType.Integer);
            command.Parameters.Add("@operation", SqliteType.Text);
            command.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
            command.Parameters.Add("@groupId", SqliteType.Text);
            command.Parameters.Add("@asset_ids", SqliteType.Text);
            command.Parameters.Add("@localLastModified", SqliteType.Integer);
            command.Prepare();
            return command;
        }
                
        /// <summary>
        /// Soft-deletes a texture row and records the Delete operation, under the same Timestamp
        /// check as MarkRmpAssetAsDeleted. A null argument gives ArgumentNullException; a non-null
        /// RmpTexture that is not a DbRmpTexture gives ArgumentException, because only the Db type
        /// has the Id and Timestamp.
        /// </summary>
        public async Task MarkTextureAssetDeleted(TeamId teamId, RmpTexture rmpTexture, long lastModified)
        {
            if (rmpTexture == null)
            {
                throw new ArgumentNullException(nameof(rmpTexture));
            }

            if (rmpTexture is not DbRmpTexture dbRmpTexture)
            {
                throw new ArgumentException("Argument must be of type DbRmpTexture", nameof(dbRmpTexture));
            }

            // Connect to SQLite
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            // Start transaction
            await using var tx = dbConnection.BeginTransaction();

            // Create command
            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText =
                @"UPDATE [RmpTextures] SET
                                      [IsDeleted] = @isDeleted,
                                      [Operation] = @operation,
                                      [LastModified] = @lastModified,
                                      [Timestamp] = @timestamp
                                      WHERE [Id] = @id AND [Timestamp] = @originalTimeStamp";
            // New timestamp for this write; the entity's old Timestamp becomes @originalTimeStamp
            // below.
            long concurrencyTimestamp = DateTime.UtcNow.Ticks;
            dbCommand.Parameters.AddWithValue("@isDeleted", true);
            // Operation is stored as the text that RmpOperation.Delete's ToString returns.
            dbCommand.Parameters.AddWithValue("@operation", RmpOperation.Delete.ToString());
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", dbRmpTexture.Id);
            dbCommand.Parameters.AddWithValue("@originalTimeStamp", dbRmpTexture.Timestamp);

            // Execute command
            if (await dbCommand.ExecuteNonQueryAsync() != 1)
            {
                // Reached when the row was changed by another write since this entity was read, or
                // no longer matches its Id; the transaction is disposed uncommitted.
                throw new SQLiteOptimisticConcurrencyException();
            }

            // Commit transaction
            tx.Commit();
            // Refreshed only after a successful Commit, so further updates through this entity
            // compare against the timestamp now stored in the row.
            dbRmpTexture.Timestamp = concurrencyTimestamp;
        }
    }
}
