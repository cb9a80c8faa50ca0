/*
 * Keeps scene assets, textures and asset groups in a SQLite database, with each asset's serialized
 * content stored as a separate file whose path comes from the team, project, scene and asset ids.
 * Every public method opens its own connection from _connectionString and runs its commands inside
 * a transaction on that connection. Reads batch three SELECTs into one command and consume the
 * result sets in order, so asset groups are built after the asset list is already filled. Creating
 * an asset writes the file and then inserts its row. Deletes remove rows only when Id and
 * Timestamp still match, committing before any file is touched.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Entities;
using Entities.Persistence.Serializer;
using Studio;
using Serilog;
using JalvorixTeams.models.assets;
using Microsoft.Data.Sqlite;
using JalvorixTeams.models.ValueObjects;
using JalvorixTeams.models;
using Entities.Abstractions.Helper.IO;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Loads every asset, texture and group row in the database with no team, project or scene
        /// filter; each row is mapped by the same Read helpers the filtered overload uses.
        /// </summary>
        private async Task<SceneData> LoadSceneData()
        {
            SceneData data = new SceneData();
            using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            // The transaction gives the three SELECTs one consistent view of the database. It is
            // never committed, which is harmless for reads because disposing an uncommitted
            // transaction only rolls it back.
            using var tx = dbConnection.BeginTransaction();
            using var dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.Transaction = tx;

            // The statement order must match the reading order below: assets first, then textures,
            // then groups. The first result set is read directly, and the next two are reached
            // through NextResultAsync.
            dbCommand.CommandText = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] FROM [RmpAssets];
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size] FROM [RmpTextures];
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [GroupId], [asset_ids], [localLastModified] FROM [RmpAssetGroups];";

            using var dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                data.sceneAssets.Add(ReadDbRmpAsset(dbReader));
            }

            // NextResultAsync returns false when no further result set exists, and in that case
            // sceneTextures and sceneAssetGroups stay empty instead of throwing.
            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    data.sceneTextures.Add(ReadDbRmpTexture(dbReader));
                }
            }

            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    // Groups are read last so that the complete sceneAssets list from the first
                    // result set can be passed along with each group row.
                    data.sceneAssetGroups.Add(ReadDbRmpAssetGroup(dbReader, data.sceneAssets));
                }
            }

            return data;
        }

        /// <summary>
        /// Same three-query load as the private overload, but restricted to one team, project and
        /// scene through bound parameters rather than string concatenation.
        /// </summary>
        public async Task<SceneData> LoadSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            SceneData data = new SceneData();
            using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            using var tx = dbConnection.BeginTransaction();
            using var dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.Transaction = tx;

            // The texture query also matches rows whose ProjectId is NULL, provided TeamId and
            // SceneId match. Assets and groups require an exact ProjectId match.
            dbCommand.CommandText = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] FROM [RmpAssets] WHERE
                                       [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId;
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size] FROM [RmpTextures] WHERE
                                       [TeamId] = @teamId AND ([ProjectId] = @projectId OR [ProjectId] IS NULL) AND [SceneId] = @sceneId;
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [GroupId], [asset_ids], [localLastModified] FROM [RmpAssetGroups] WHERE
                                       [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId; ";
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);

            using var dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                data.sceneAssets.Add(ReadDbRmpAsset(dbReader));
            }

            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    data.sceneTextures.Add(ReadDbRmpTexture(dbReader));
                }
            }

            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    data.sceneAssetGroups.Add(ReadDbRmpAssetGroup(dbReader, data.sceneAssets));
                }
            }

            return data;
        }

        public async Task<Object> LoadSceneAsset(Type type, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId,
            IProgress<float> progress = null) 
        {
            // Returns the raw file content for the asset; the path comes from the same
            // GetSceneFileFullPath that CreateSceneAsset writes to.
            byte[] data = await ReadAssetFileBytes(teamId, projectId, sceneId, assetId);

            // A null read result means there is nothing to deserialize, so the call fails here
            // rather than passing null into the serializer.
            if (data == null)
            {
                throw new InvalidOperationException($"No scene data found for scene RmpSceneAsset: {sceneId}");
            }

            // The serializer produces an instance of the runtime type passed in, which lets the
            // generic overload forward typeof(T).
            return _sceneAssetDataSerializer.Deserialize(type, data);
        }

        public async Task<T> LoadSceneAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId,
            IProgress<float> progress = null) where T : class
        {
            // The `as` cast turns a deserialized object of another type into null instead of an
            // InvalidCastException, so callers must check for null.
            return await LoadSceneAsset(typeof(T), teamId, projectId, sceneId, assetId) as T;
        }

        public Task<byte[]> ReadAssetFileBytes(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            string filePath = GetSceneFileFullPath(teamId, projectId, sceneId, assetId);
            return IOHelper.ReadFileBytesAsync(filePath);
        }

        /// <summary>
        /// Returns the property changes that synced after lastSynced, for live assets of the scene
        /// that are not scene assets, in the order they were made locally.
        /// </summary>
        public async Task<SceneAssetModifications> LoadAllApplicablePropertyChanges(
            TeamId teamId, ProjectId projectId, SceneId sceneId, long lastSynced)
        {
            if (teamId == null) { throw new ArgumentNullException(nameof(teamId)); }
            if (projectId == null) { throw new ArgumentNullException(nameof(projectId)); }
            if (sceneId == null) { throw new ArgumentNullException(nameof(sceneId)); }

            SceneAssetModifications modifications = new SceneAssetModifications();

            using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            using var tx = dbConnection.BeginTransaction();
            using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = System.Data.CommandType.Text;
            // The INNER JOIN drops any change whose asset row is missing, marked deleted, or of
            // the excluded type. The comparison on SyncTimestamp is strict: with lastSynced = 100,
            // a change at 100 is skipped and one at 101 is returned. Ordering by LocalTimestamp
            // and then Index keeps several changes with the same local time in a fixed sequence.
            dbCommand.CommandText = @"SELECT m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], m.[SyncTimestamp], m.[property_change_base64]
                                       FROM [AssetChanges] AS m
                                       INNER JOIN [RmpAssets] AS a ON
                                       a.[TeamId] = m.[TeamId] AND
                                       a.[ProjectId] = m.[ProjectId] AND
                                       a.[SceneId] = m.[SceneId] AND
                                       a.[AssetId] = m.[AssetId] AND
                                       a.[IsDeleted] = @isDeleted AND
                                       a.[asset_type] <> @assetType
                                       WHERE
                                       m.[TeamId] = @teamId AND
                                       m.[ProjectId] = @projectId AND
                                       m.[SceneId] = @sceneId AND
                                       m.[SyncTimestamp] > @lastSyncTimestamp
                                       ORDER BY m.[LocalTimestamp], m.[Index]";
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            // The bool is bound as a parameter and compared with IsDeleted, so only rows not
            // flagged as deleted can join.
            dbCommand.Parameters.AddWithValue("@isDeleted", false);
            // The enum name is upper-cased before comparison, so RmpAssetType.SceneAsset becomes
            // "SCENEASSET". The stored asset_type must use that same upper-case form for the
            // exclusion to apply.
            dbCommand.Parameters.AddWithValue("@assetType", RmpAssetType.SceneAsset.ToString().ToUpperInvariant());
            dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", lastSynced);

            using var dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                modifications.assetChanges.Add(ReadSceneAssetModification(dbReader));
            }

            return modifications;
        }

        /// <summary>
        /// Requires the ids in rmpAsset to match the separate team, project and scene arguments.
        /// The serialized element goes to the file named by rmpAsset.asset_id, and the metadata row
        /// goes into RmpAssets.
        /// </summary>
        public async Task<RmpAsset> CreateSceneAsset<T>(T sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId,
            FolderId folderId, RmpAsset rmpAsset, IProgress<float> progressCallback = null) where T : class
        {
            if (sceneElement == null) throw new ArgumentNullException(nameof(sceneElement));
            if (teamId == null) { throw new ArgumentNullException(nameof(teamId)); }
            if (projectId == null) { throw new ArgumentNullException(nameof(projectId)); }
            if (sceneId == null) { throw new ArgumentNullException(nameof(sceneId)); }
            // These checks keep the row and the file path consistent, because the path is built
            // from the argument ids while the row is built from rmpAsset.
            if (teamId != rmpAsset.team_id) { throw new InvalidOperationException("Team mismatch"); }
            if (projectId != rmpAsset.project_id) { throw new InvalidOperationException("Project mismatch"); }
            if (sceneId != rmpAsset.scene_id) { throw new InvalidOperationException("Scene mismatch"); }

            string filePath = GetSceneFileFullPath(teamId, projectId, sceneId, rmpAsset.asset_id);
            byte[] data = _sceneAssetDataSerializer.Serialize<T>(sceneElement);

            // The file is written before the database work begins. An exception during the insert
            // therefore leaves the written file on disk with no committed row pointing to it.
            await IOHelper.WriteToFileAsync(filePath, data);

            using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                using var tx = dbConnection.BeginTransaction();
                using var dbCommand = CreateInsertRmpAssetCommand(dbConnection, tx);

                // The value returned is whatever the insert helper produces for the inserted row,
                // not the rmpAsset that was passed in. It only becomes visible to other
                // connections after Commit on the next line.
                var createdRmpAsset = await ExecuteInsertRmpAssetAsync(dbCommand, rmpAsset);
                tx.Commit();

                return createdRmpAsset;
            }
        }

        /// <summary>
        /// Removes the asset's change rows and its RmpAssets row in one transaction, then deletes
        /// the content file, which is best effort.
        /// </summary>
        public async Task DeleteAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAsset rmpAsset)
        {
            if (teamId != rmpAsset.team_id) { throw new InvalidOperationException("Team mismatch"); }
            if (projectId != rmpAsset.project_id) { throw new InvalidOperationException("Project mismatch"); }
            if (sceneId != rmpAsset.scene_id) { throw new InvalidOperationException("Scene mismatch"); }

            // Only a DbRmpAsset carries the Id and Timestamp needed to target the exact stored row
            // version, so a plain RmpAsset is rejected.
            DbRmpAsset dbRmpAsset = rmpAsset as DbRmpAsset;
            if (dbRmpAsset == null) { throw new ArgumentException("Argument must be of type DbRmpAsset", nameof(rmpAsset)); }

            using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                using var tx = dbConnection.BeginTransaction();
                using var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = tx;
                dbCommand.CommandType = System.Data.CommandType.Text;

                // Change rows are deleted first, inside the same transaction. If the asset delete
                // below throws, the transaction is disposed without Commit and these deletions are
                // rolled back as well.
                dbCommand.CommandText = $"DELETE FROM [AssetChanges] WHERE [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId AND [AssetId] = @assetId;";
                dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
                dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
                dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
                dbCommand.Parameters.AddWithValue("@assetId", dbRmpAsset.asset_id.Value);
                await dbCommand.ExecuteNonQueryAsync();
                // Clearing the parameters lets the same command object be reused with a new
                // parameter set for the second statement.
                dbCommand.Parameters.Clear();

                // Matching on Timestamp as well as Id acts as an optimistic concurrency check. If
                // another writer changed or removed the row since it was loaded, no row matches.
                dbCommand.CommandText = "DELETE FROM [RmpAssets] WHERE [Id] = @id AND [Timestamp] = @timestamp;";
                dbCommand.Parameters.AddWithValue("@id", dbRmpAsset.Id);
                dbCommand.Parameters.AddWithValue("@timestamp", dbRmpAsset.Timestamp);

                int affectedRowCount = await dbCommand.ExecuteNonQueryAsync();
                // Any count other than exactly one row aborts the delete, and leaving the
                // transaction uncommitted undoes the AssetChanges deletion too.
                if (affectedRowCount != 1)
                {
                    throw new SQLiteOptimisticConcurrencyException();
                }

                tx.Commit();

                // File deletion must be at the end, as the file may be locked for other processes

                // Delete file from disk
                try
                {
                    // The file path is computed again from the ids and sanitized before it is
                    // checked and deleted.
                    string filePath = IOHelper.SanitizePath(GetSceneFileFullPath(teamId, projectId, sceneId, dbRmpAsset.asset_id));
                    if (File.Exists(filePath)) File.Delete(filePath);
                }
                catch (IOException)
                {

                }
                catch (UnauthorizedAccessException)
                {

                }
            }
        }

        /// <summary>
        /// Deletes one group row under the same Id and Timestamp concurrency check used for assets.
        /// No files or change rows are involved.
        /// </summary>
        public async Task DeleteAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAssetGroup rmpAssetGroup)
        {
            if (teamId != rmpAssetGroup.team_id) { throw new InvalidOperationException("Team mismatch"); }
            if (projectId != rmpAssetGroup.project_id) { throw new InvalidOperationException("Project mismatch"); }
            if (sceneId != rmpAssetGroup.scene_id) { throw new InvalidOperationException("Scene mismatch"); }

            DbRmpAssetGroup dbRmpAssetGroup = rmpAssetGroup as DbRmpAssetGroup;
            if (dbRmpAssetGroup == null) { throw new ArgumentException("Argument must be of type DbRmpAssetGroup", nameof(rmpAssetGroup)); }

            using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                using var tx = dbConnection.BeginTransaction();
                using var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = tx;
                dbCommand.CommandType = System.Data.CommandType.Text;

                dbCommand.CommandText = "DELETE FROM [RmpAssetGroups] WHERE [Id] = @id AND [Timestamp] = @timestamp;";
                dbCommand.Parameters.AddWithValue("@id", dbRmpAssetGroup.Id);
                dbCommand.Parameters.AddWithValue("@timestamp", dbRmpAssetGroup.Timestamp);

                int affectedRowCount = await dbCommand.ExecuteNonQueryAsync();
                // Zero affected rows means the group was changed or removed since it was read, and
                // the uncommitted transaction is rolled back when it is disposed.
                if (affectedRowCount != 1)
                {
                    throw new SQLiteOptimisticConcurrencyException();
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Builds a new RmpAssetGroup from the arguments and inserts it in its own transaction,
        /// returning the result of the insert helper after commit.
        /// </summary>
        public async Task<RmpAssetGroup> CreateSceneAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId,
            string groupId, string name, AssetId[] assetIds, long lastModified)
        {
            if (teamId == null) { throw new ArgumentNullException(nameof(teamId)); }
            if (projectId == null) { throw new ArgumentNullException(nameof(projectId)); }
            if (sceneId == null) { throw new ArgumentNullException(nameof(sceneId)); }
            // A groupId or name that is empty or only whitespace is rejected with
            // ArgumentNullException, the same exception type used for null.
            if (String.IsNullOrWhiteSpace(groupId)) { throw new ArgumentNullException(nameof(groupId)); }
            if (String.IsNullOrWhiteSpace(name)) { throw new ArgumentNullException(nameof(name)); }

            using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                using var tx = dbConnection.BeginTransaction();
                using var dbCommand = CreateInsertRmpAssetGroupCommand(dbConnection, tx);

                // created_at and last_modified are both set from lastModified, so a new group
                // starts with the two values equal. The current UTC time in ticks is passed to the
                // insert helper as a separate argument.
                var createdRmpAssetGroup = await ExecuteInsertRmpAssetGroupAsync(dbCommand, new RmpAssetGroup()
                {
                    team_id = teamId,
                    project_id = projectId,
                    scene_id = sceneId,
                    group_id = groupId,
                    name = name,
                    last_modified = lastModified,
                    created_at = lastModified,
                    asset_ids = assetIds.ToList()
                }, System.DateTime.UtcNow.Ticks);

                // Without this Commit, disposing the transaction would roll the insert back even
                // though a group object had been returned.
                tx.Commit();

                return createdRmpAssetGroup;
            }
        }
    }
}
