/*
 * Stores one scene in its own SQLite database file, which sits in the folder
 * persistencePath/team/project/scene and is named after the scene id. Create builds the instance
 * and then, unless it is read-only, creates the database and runs any migrations newer than the
 * version kept in the _Info table. CopyScene and ImportScene load a source scene's rows and
 * per-asset modifications and hand them to InsertSceneData on a new target. InsertSceneData gives
 * assets and groups new ids, writes every row in one transaction and only then copies the matching
 * .data files and thumbnail. Each database method shown opens its own connection from the stored
 * connection string, so no connection stays open between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using Microsoft.Data.Sqlite;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Keys of rows in the _Info table. VERSION holds the schema version, which
        /// MigrateIfApplicable and GetVersionInfo read with Version.Parse.
        /// </summary>
        private const string VERSION_KEY = "VERSION";
        private const string CREATED_TIMESTAMP_KEY = "CREATED_TIMESTAMP";
        private const string UPDATED_TIMESTAMP_KEY = "UPDATED_TIMESTAMP";
        private const string SYNC_TIMESTAMP_KEY = "SYNC_TIMESTAMP";
        /// <summary>
        /// InsertSceneData writes IS_NEW_SCENE with TRUE_KEY as its value; TRUE and FALSE are the
        /// string values that such flags hold in _Info.
        /// </summary>
        private const string IS_NEW_SCENE_KEY = "IS_NEW_SCENE";
        private const string TRUE_KEY = "TRUE";
        private const string FALSE_KEY = "FALSE";

        /// <summary>
        /// A separate serializer from the injected _dataSerializer; it is fixed for each instance
        /// and cannot be replaced through Create.
        /// </summary>
        private readonly IDataSerializer _sceneAssetDataSerializer = new HeaderLZ4MessagePackDataSerializer();

        /// <summary>
        /// The order of this list does not decide the run order: MigrateIfApplicable sorts by each
        /// migration's Version and runs only those above the stored one.
        /// </summary>
        private readonly List<IMigration> _migrations = new List<IMigration>
        {
            new FlatFilesToDbMigration(),
            new Version_1_1(),
            new Version_1_2(),
            new Version_1_3(),
            new Version_1_4()
        };

        /// <summary>
        /// Scene folder that holds the database file; InsertSceneData also copies .data files and
        /// the thumbnail into it.
        /// </summary>
        private readonly string _scenePath;
        private readonly TeamId _teamId;
        private readonly ProjectId _projectId;
        private readonly SceneId _sceneId;
        /// <summary>
        /// Built once in the constructor; each database method here opens a new SqliteConnection
        /// from it.
        /// </summary>
        private readonly string _connectionString;
        private readonly IDataSerializer _dataSerializer;

        /// <summary>
        /// Private, so callers outside the class go through Create, which makes the folder and
        /// prepares the schema. ImportScene calls it directly to open a database inside an
        /// arbitrary folder.
        /// </summary>
        private SQLiteScenePersistence(
            string scenePath,
            string sceneDbFilename,
            TeamId teamId,
            ProjectId projectId,
            SceneId sceneId,
            bool useConnectionPooling,
            IDataSerializer dataSerializer,
            bool readOnly = false)
        {
            // Checked before scenePath, so when both arguments are bad, the ArgumentNullException
            // for dataSerializer is the one thrown. sceneDbFilename is not checked.
            if (dataSerializer == null)
            {
                throw new ArgumentNullException(nameof(dataSerializer));
            }
            if (string.IsNullOrWhiteSpace(scenePath))
            {
                throw new ArgumentException("Root path should not be empty or null", nameof(scenePath));
            }

            _scenePath = scenePath;
            _teamId = teamId;
            _projectId = projectId;
            _sceneId = sceneId;
            // Example: scenePath /data/t1/p1/s1 and file s1.db3, with pooling off and readOnly
            // true, give "Data Source=" plus the sanitized /data/t1/p1/s1/s1.db3, then
            // ";Pooling=false;Mode=ReadOnly", with the options appended in that order.
            _connectionString = "Data Source=" + IOHelper.SanitizePath(Path.Combine(_scenePath, sceneDbFilename));
            if (!useConnectionPooling)
            {
                _connectionString += ";Pooling=false";
            }
            if (readOnly)
            {
                _connectionString += ";Mode=ReadOnly";
            }
            _dataSerializer = dataSerializer;
        }

        /// <summary>
        /// Opens a scene's database after making its folder. Pooling is on only when both the
        /// Debug.useConnectionPooling setting (default true) and the argument are true. A null
        /// serializer becomes MessagePackDataSerializer.
        /// </summary>
        public static async Task<SQLiteScenePersistence> Create(
            string persistencePath,
            TeamId teamId,
            ProjectId projectId,
            SceneId sceneId,
            bool useConnectionPooling = true,
            IDataSerializer dataSerializer = null,
            bool readOnly = false)
        {
            // The scene folder is persistencePath/team/project/scene; CreateDirectory also makes
            // any missing parent folders.
            var scenePath = Path.Combine(persistencePath, teamId.Value, projectId.Value, sceneId.Value);
            if (!Directory.Exists(scenePath))
            {
                Directory.CreateDirectory(scenePath);
            }
            
            var newPersistence = new SQLiteScenePersistence(
                scenePath,
                $"{sceneId}.db3",
                teamId,
                projectId,
                sceneId,
                Jalvorix.Configuration.SettingsManager.Current.GetValue("Debug.useConnectionPooling", true) && useConnectionPooling,
                dataSerializer ?? new MessagePackDataSerializer(),
                readOnly);
            // A read-only persistence neither creates nor migrates: the database must already be
            // there at the current version.
            if (readOnly)
            {
                return newPersistence;
            }
            // The order matters: the database must exist before MigrateIfApplicable reads its
            // VERSION row.
            await newPersistence.CreateDatabaseIfNotExists();
            await newPersistence.MigrateIfApplicable();
            return newPersistence;
        }
        
        /// <summary>
        /// Copies a scene to a new identity under the same persistence root. The source is opened
        /// through Create, so it is created or migrated as needed before it is read. Only rows not
        /// marked deleted are copied, and InsertSceneData gives the copy fresh ids.
        /// </summary>
        public static async Task CopyScene(string persistencePath, RmpScene sourceScene, RmpScene copiedScene)
        {
            var srcDirectory = Path.Combine(persistencePath, sourceScene.team_id.Value, sourceScene.project_id.Value, sourceScene.scene_id.Value);
            var dstDirectory = Path.Combine(persistencePath, copiedScene.team_id.Value, copiedScene.project_id.Value, copiedScene.scene_id.Value);
            // Any failure, including one after the destination database has been created, deletes
            // the whole destination folder and rethrows, so no partial copy is left. A destination
            // folder that already existed is deleted as well.
            try
            {
                #region Create base folders
                
                if (!Directory.Exists(dstDirectory))
                {
                    Directory.CreateDirectory(dstDirectory);
                }

                #endregion
                
                var sourcePersistence = await Create(
                    persistencePath,
                    sourceScene.team_id,
                    sourceScene.project_id,
                    sourceScene.scene_id);
                var sourceSceneData = await sourcePersistence.LoadSceneData(
                    sourceScene.team_id,
                    sourceScene.project_id,
                    sourceScene.scene_id);
                
                var dataToCopy = new SceneData();
                // Deleted assets, textures and groups are dropped here, so neither their rows nor
                // their .data files reach the copy.
                dataToCopy.sceneAssets.AddRange(sourceSceneData.sceneAssets.Where(x => !x.is_deleted));
                dataToCopy.sceneTextures.AddRange(sourceSceneData.sceneTextures.Where(x => !x.is_deleted));
                dataToCopy.sceneAssetGroups.AddRange(sourceSceneData.sceneAssetGroups.Where(x => !x.is_deleted));

                var sceneModifications = new List<(AssetId, List<SceneAssetModification>)>();
                // Now iterate over each assets and load their modifications.
                foreach (var sceneAsset in dataToCopy.sceneAssets)
                {
                    // Modifications are loaded only for the copied assets and kept under the old
                    // asset id; InsertSceneData maps that key to the new id.
                    var sceneAssetModifications = await sourcePersistence.LoadSceneAssetModifications(
                        sourceScene.team_id,
                        sourceScene.project_id,
                        sourceScene.scene_id,
                        sceneAsset.asset_id, -1);
                    sceneModifications.Add((sceneAsset.asset_id, sceneAssetModifications.assetChanges));
                }
                
                // The target is opened with connection pooling off and is created and migrated to
                // the current schema before any insert.
                var targetPersistence = await Create(persistencePath,
                    copiedScene.team_id, 
                    copiedScene.project_id, 
                    copiedScene.scene_id,
                    false);
                
                // The old .data files and thumbnail are read from srcDirectory; dstDirectory
                // receives them under the new ids.
                await targetPersistence.InsertSceneData(
                    srcDirectory,
                    dstDirectory,
                    dataToCopy,
                    sceneModifications,
                    copiedScene.team_id,
                    copiedScene.project_id,
                    copiedScene.scene_id,
                    copiedScene.created_by);
            }
            catch
            {
                if (Directory.Exists(dstDirectory))
                {
                    Directory.Delete(dstDirectory, true);
                }
                throw;
            }
        }

        /// <summary>
        /// Imports a scene from a folder outside the persistence root. The folder's last path
        /// segment is used as the source scene id, and the database is expected at that id plus
        /// .db3 inside the folder. Unlike CopyScene, rows marked deleted are not filtered out.
        /// </summary>
        [SuppressMessage("Usage", "CA1806:Do not ignore method results",
         Justification = "There is no need to store the instantiation.")]
        public static async Task ImportScene(
            string persistencePath,
            string sceneSourcePath,
            TeamId toTeamId,
            ProjectId toProjectId,
            SceneId toSceneId,
            UserId createdByUserId)
        {
            var dstDirectory = Path.Combine(persistencePath, toTeamId.Value, toProjectId.Value, toSceneId.Value);
            // As in CopyScene, any failure deletes the destination folder and rethrows.
            try
            {
                #region Create base folders
                
                if (!Directory.Exists(dstDirectory))
                {
                    Directory.CreateDirectory(dstDirectory);
                }

                #endregion

                // Create source persistence only to load the data to copy
                var fromTeamId = TeamId.FromString("FROM_TEAM_ID");
                var fromProjectId = ProjectId.FromString("FROM_PROJECT_ID");
                // Example: sceneSourcePath /imports/abc gives the scene id abc and the database
                // file /imports/abc/abc.db3.
                var fromScenePath = Path.GetFileName(sceneSourcePath);
                var fromSceneId = SceneId.FromString(fromScenePath);
                // Built directly rather than through Create, so the database is opened inside
                // sceneSourcePath itself instead of a team/project/scene path under
                // persistencePath. Pooling is off.
                var sourcePersistence = new SQLiteScenePersistence(
                    sceneSourcePath,
                    $"{fromSceneId}.db3",
                    fromTeamId,
                    fromProjectId,
                    fromSceneId,
                    false,
                    new MessagePackDataSerializer());
                // The source is prepared and migrated in place, so an older import folder is
                // upgraded to the current schema before it is read.
                await sourcePersistence.CreateDatabaseIfNotExists();
                await sourcePersistence.MigrateIfApplicable();
                var sourceSceneData = await sourcePersistence.LoadSceneData();

                var sceneModifications = new List<(AssetId, List<SceneAssetModification>)>();
                // Now iterate over each assets and load their modifications.
                foreach (var sceneAsset in sourceSceneData.sceneAssets)
                {
                    var sceneAssetModifications = await sourcePersistence.LoadSceneAssetModifications(
                        sceneAsset.asset_id, -1);
                    sceneModifications.Add((sceneAsset.asset_id, sceneAssetModifications.assetChanges));
                }
                
                var targetPersistence = await Create(persistencePath,
                    toTeamId, 
                    toProjectId, 
                    toSceneId,
                    false);
                // sceneSourcePath is passed as the source folder, so the .data files and thumbnail
                // are copied from the import folder.
                await targetPersistence.InsertSceneData(
                    sceneSourcePath,
                    dstDirectory,
                    sourceSceneData,
                    sceneModifications,
                    toTeamId,
                    toProjectId,
                    toSceneId,
                    createdByUserId);
            }
            catch
            {
                if (Directory.Exists(dstDirectory))
                {
                    Directory.Delete(dstDirectory, true);
                }
                throw;
            }
        }

        /// <summary>
        /// Writes the given scene data into this database under new ids and then copies its files.
        /// It changes the passed asset, group, texture and modification objects in place, so
        /// afterwards they carry the new ids and target scene.
        /// </summary>
        [SuppressMessage("Usage", "CA1806:Do not ignore method results",
         Justification = "There is no need to store the instantiation.")]
        private async Task InsertSceneData(
            string srcDirectory, string dstDirectory,
            SceneData data,
            List<(AssetId, List<SceneAssetModification>)> assetsModifications,
            TeamId teamId, ProjectId projectId, SceneId sceneId, UserId createdByUserId)
        {
            // concurrencyTimestamp (UTC ticks) is passed to every insert call below. timestamp
            // (Unix time) fills the models' modified and created fields. Both are taken once, so
            // every row in one call shares them.
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            var timestamp = TimestampHelper.GetUnixNow();

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            // Every insert shares this transaction. If anything throws before Commit, disposing
            // the transaction without a commit rolls the inserts back, and no files are copied.
            await using var dbTransaction = dbConnection.BeginTransaction();
            
            // Create a list of the files to copy.
            // They will be copied at the very end if everything goes well.
            var filesToCopy = new List<(string, string)>();
            
            // 0) Create mapping between old and new ids
            var assetsMap = data.sceneAssets.ToDictionary(x => x.asset_id.Value, _ => AssetId.New());
            // Each map links old ids to new ones. ToDictionary throws on a duplicate old id, which
            // aborts the call before any row is written.
            Dictionary<string, string> texturesMap = data.sceneTextures
                .ToDictionary(x => x.texture_id, _ => Guid.NewGuid().ToString());
            var assetGroupsMap = data.sceneAssetGroups.ToDictionary(x => x.group_id, _ => Guid.NewGuid().ToString());
            
            // 1) Insert assets and file ids
            await using var insertRmpAssetCommand = CreateInsertRmpAssetCommand(dbConnection, dbTransaction);
            // 2) Insert asset groups
            await using var insertRmpAssetGroupCommand = CreateInsertRmpAssetGroupCommand(dbConnection, dbTransaction);

            #region For loops inserting assets, groups
            
            // All asset ids are mapped up front, so folder, group, texture and modification
            // references can be remapped whatever their order in the lists.
            foreach (var rmpAsset in data.sceneAssets)
            {
                var oldAssetId = rmpAsset.asset_id;
                rmpAsset.team_id = teamId;
                rmpAsset.project_id = projectId;
                rmpAsset.scene_id = sceneId;
                // The old id is kept in oldAssetId so it can name the source .data file.
                rmpAsset.asset_id = assetsMap[rmpAsset.asset_id.Value];
                // Folder ids are looked up in the asset map, so a non-empty folder id must be the
                // id of an asset in this batch; otherwise the lookup throws and nothing is
                // committed. EmptyFolderId stays unchanged.
                rmpAsset.folder_id = rmpAsset.folder_id == FolderId.EmptyFolderId
                    ? FolderId.EmptyFolderId : FolderId.FromString(assetsMap[rmpAsset.folder_id.Value].Value);
                rmpAsset.last_modified = timestamp;
                rmpAsset.localLastModified = timestamp;
                rmpAsset.created_at = timestamp;
                rmpAsset.created_by = createdByUserId;
                // The sync fields are zeroed so the copy counts as never synced.
                rmpAsset.server_sync_ts = 0;
                rmpAsset.localSyncTimestamp = 0;
                await ExecuteInsertRmpAssetAsync(insertRmpAssetCommand, rmpAsset, concurrencyTimestamp);
                // Example: old asset a1 mapped to n9 queues a copy from srcDirectory/a1.data to
                // dstDirectory/n9.data.
                filesToCopy.Add(
                    ( 
                        Path.Combine(srcDirectory, $"{oldAssetId.Value}.data"),
                        Path.Combine(dstDirectory, $"{rmpAsset.asset_id.Value}.data") 
                    ));
            }
            
            // 3) Insert assets modifications
            await using var insertAssetChangesCommand = CreateInsertAssetChangeCommand(dbConnection, dbTransaction);
            // Each tuple is (old asset id, its modifications). The old id is mapped to the new
            // asset id, and each modification gets a new id, a sync timestamp of 0 and Pending
            // status.
            foreach (var assetModifications in assetsModifications)
            {
                foreach (var modification in assetModifications.Item2)
                {
                    modification.id = Guid.NewGuid().ToString();
                    modification.syncTimestamp = 0;
                    await ExecuteInsertAssetChangeAsync(
                        teamId,
                        projectId,
                        sceneId,
                        assetsMap[assetModifications.Item1.Value],
                        insertAssetChangesCommand, 
                        concurrencyTimestamp, 
                        modification,
                        SyncingStatus.Pending);
                }
            }

            // Each group's asset_id and every entry of asset_ids are remapped; any id not in the
            // asset map throws. A null asset_id stays null.
            foreach (var rmpAssetGroup in data.sceneAssetGroups)
            {
                var oldGroupId = rmpAssetGroup.group_id;
                rmpAssetGroup.team_id = teamId;
                rmpAssetGroup.project_id = projectId;
                rmpAssetGroup.scene_id = sceneId;
                rmpAssetGroup.asset_id = rmpAssetGroup.asset_id == null ? null : assetsMap[rmpAssetGroup.asset_id.Value];
                rmpAssetGroup.group_id = assetGroupsMap[rmpAssetGroup.group_id];
                rmpAssetGroup.asset_ids = rmpAssetGroup.asset_ids.Select(x => assetsMap[x.Value]).ToList();
                rmpAssetGroup.last_modified = timestamp;
                rmpAssetGroup.localLastModified = timestamp;
                rmpAssetGroup.created_at = timestamp;
                rmpAssetGroup.created_by = createdByUserId;
                rmpAssetGroup.localSyncTimestamp = 0;
                await ExecuteInsertRmpAssetGroupAsync(insertRmpAssetGroupCommand, rmpAssetGroup, concurrencyTimestamp);
                
                // A group's .data file is named after its group id and is copied under the new
                // group id.
                filesToCopy.Add(
                ( 
                    Path.Combine(srcDirectory, $"{oldGroupId}.data"),
                    Path.Combine(dstDirectory, $"{rmpAssetGroup.group_id}.data") 
                ));
            }

            #endregion
            
            // 4) Insert textures
            await using var insertTextureCommand = CreateInsertRmpTexturesCommand(dbConnection, dbTransaction);

            #region Insert textures
            
            // Textures keep their texture_id. Only the owning asset id and the audit and sync
            // fields change, and no file is queued for them.
            foreach (var rmpTexture in data.sceneTextures)
            {
                rmpTexture.team_id = teamId;
                rmpTexture.project_id = projectId;
                rmpTexture.scene_id = sceneId;
                rmpTexture.asset_id = assetsMap[rmpTexture.asset_id.Value];
                rmpTexture.last_modified = timestamp;
                rmpTexture.created_at = timestamp;
                rmpTexture.created_by = createdByUserId;
                rmpTexture.localSyncTimestamp = 0;
                await ExecuteInsertRmpTextureOrphanAsync(
                    insertTextureCommand,
                    rmpTexture.file_size, 
                    rmpTexture.name, 
                    rmpTexture, 
                    concurrencyTimestamp);
            }

            #endregion
            
            // Mark scene as new scene to update sync timestamp with 0 instead of
            // concurrency timestamp.
            var dbCommand = dbConnection.CreateCommand();
            // Attached to the same transaction, so the marker is committed together with the
            // inserted rows.
            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = System.Data.CommandType.Text;
            await AddOrUpdateInfoWithKey(dbCommand, IS_NEW_SCENE_KEY, TRUE_KEY);
            
            // Files are copied only after the commit. If a copy fails from here on, the rows are
            // already committed, and the catch blocks in CopyScene and ImportScene then delete the
            // whole destination folder.
            dbTransaction.Commit();
            
            #region Copying files
            
            foreach (var (sourceFile, destinationFile) in filesToCopy)
            {
                // A missing source file is skipped without error, and an existing destination file
                // is overwritten.
                if (File.Exists(sourceFile))
                {
                    File.Copy(
                        sourceFile,
                        destinationFile, 
                        true);
                }
            }
            
            // The scene thumbnail keeps its file name and is copied only if it exists.
            var sceneThumbnailPath = Path.Combine(srcDirectory, "thumbnail.jpg");
            if (File.Exists(sceneThumbnailPath))
            {
                File.Copy(
                    sceneThumbnailPath,
                    Path.Combine(dstDirectory, "thumbnail.jpg"), 
                    true);
            }
            
            #endregion
        }

        /// <summary>
        /// Runs pending migrations. The version is read in its own block so that its connection and
        /// command are disposed before any migration runs.
        /// </summary>
        private async Task MigrateIfApplicable()
        {
            var dbVersion = new Version(0, 0);
            {
                await using var dbConnection = new SqliteConnection(_connectionString);
                await dbConnection.OpenAsync();
                await using var dbCommand = dbConnection.CreateCommand();
                var versionString = await GetInfoWithKey(dbCommand, VERSION_KEY);
                // A missing or blank VERSION value counts as 0.0, so every migration with a
                // version above 0.0 runs. A malformed value makes Version.Parse throw.
                if (!string.IsNullOrWhiteSpace(versionString))
                {
                    dbVersion = Version.Parse(versionString);
                }
            } 
            
            // Example: with VERSION 1.2 stored, only migrations whose Version is above 1.2 run,
            // lowest first. The stored version is read once, so it is not re-checked between
            // migrations. Each migration's BeforeMigration, Migrate and AfterMigration steps run
            // in that order.
            foreach (var migration in _migrations.Where(migration => migration.Version > dbVersion).OrderBy(x => x.Version))
            {
                await migration.BeforeMigration(this);
                await migration.Migrate(this);
                await migration.AfterMigration(this);
            }
        }

        /// <summary>
        /// Returns 0.0 when no version is stored. The transaction only scopes the read and is never
        /// committed.
        /// </summary>
        public async Task<Version> GetVersionInfo()
        {
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            var versionString = await GetInfoWithKey(dbCommand, VERSION_KEY);
            return string.IsNullOrWhiteSpace(versionString) ? new Version() : Version.Parse(versionString);
        }

        /// <summary>
        /// Can be reused on any command, since it resets the text and parameters first. Returns
        /// null when the key has no row or its Value is NULL.
        /// </summary>
        private async Task<string> GetInfoWithKey(SqliteCommand dbCommand, string key)
        {
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = @"SELECT [Value] FROM [_Info] WHERE [Key] = @key";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@key", key);
            var result = await dbCommand.ExecuteScalarAsync();
            return result == null || result == DBNull.Value ? null : (string)result;
        }
        
        /// <summary>
        /// Changes nothing when the key has no row; AddOrUpdateInfoWithKey is the one that creates
        /// rows. Runs in whatever transaction the command carries.
        /// </summary>
        private async Task UpdateInfoWithKey(SqliteCommand dbCommand, string key, string value)
        {
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = @"UPDATE [_Info] SET [Value] = @value, [UpdatedUtc] = @timestamp WHERE [Key] = @key";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@value", value);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
            dbCommand.Parameters.AddWithValue("@key", key);
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Upsert on Key: the first write sets CreatedUtc and UpdatedUtc to the same ticks, and
        /// later writes change only Value and UpdatedUtc. ON CONFLICT ([Key]) needs a unique
        /// constraint on Key in _Info. A null value is stored as NULL.
        /// </summary>
        private async Task AddOrUpdateInfoWithKey(SqliteCommand dbCommand, string key, string value)
        {
            dbCommand.CommandText = @"INSERT INTO [_Info]
                                     ([Key], [Value], [CreatedUtc], [UpdatedUtc])
                                     VALUES(@key, @value, @timestamp, @timestamp)
                                     ON CONFLICT ([Key]) DO UPDATE SET
                                     [Value] = @value, [UpdatedUtc] = @timestamp;";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@key", key);
            dbCommand.Parameters.AddWithValue("@value", (object)value ?? DBNull.Value);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Appends one row per call to _MigrationsHistory; Type.ToString gives the
        /// namespace-qualified type name.
        /// </summary>
        private async Task InsertMigrationLog(SqliteCommand dbCommand, Type type, string comments)
        {
            dbCommand.CommandText = @"INSERT INTO [_MigrationsHistory]
                                      ([Type], [Comments], [CreatedUtc])
                                      VALUES(@type, @comments, @timestamp);";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@type", type.ToString());
            dbCommand.Parameters.AddWithValue("@comments", comments);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Nothing to release here: the methods shown open and dispose their own connections and
        /// commands.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Delegates to the synchronous Dispose and completes at once.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Column list for reading asset rows, ready to place into a SELECT; the columns come back
        /// in the order listed here.
        /// </summary>
        private const string READ_DBRMPASSET_FIELDS =
            "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], " +
            "[Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], " +
            "[Operation], [LocalSyncTimestamp], " +
            "[asset_reference], [scene_asset_reference], [file_last_modified], " +
            "[thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], " +
            "[asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], " +
            "[folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified]";
        
        /// <summary>
        /// Texture rows share the first thirteen columns of the asset list, followed by their
        /// texture-specific columns.
        /// </summary>
        private const string READ_DBRMPTEXTURE_FIELDS =
            "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], " +
            "[CreatedBy], [LastModified], [IsDeleted], [CreatedAt], " +
            "[Operation], [LocalSyncTimestamp], " +
            "[texture_id], [md5], [file_last_modified], [file_size]";
        
        /// <summary>
        /// Group rows share the same thirteen leading columns, followed by their group id, member
        /// list and local modification time.
        /// </summary>
        private const string READ_DBRMPASSETGROUP_FIELDS = 
            "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], " +
            "[CreatedBy], [LastModified], [IsDeleted], [CreatedAt], " +
            "[Operation], [LocalSyncTimestamp], " +
            "[GroupId], [asset_ids], [localLastModified]";

        /// <summary>
        /// Every column carries the alias m, so a query using this list must give its modification
        /// table that alias.
        /// </summary>
        private const string READ_SCENE_ASSET_MODIFICATION_FIELDS =
            "m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], " +
            "m.[SyncTimestamp], m.[property_change_base64]";
    }
}
