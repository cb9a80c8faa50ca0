/*
 * Keeps the local SQLite bookkeeping that syncs scene assets with a server: asset groups,
 * per-asset change rows in [AssetChanges], and scene-wide flags in the [_Info] key/value table.
 * Each public method opens its own connection and transaction, so none of them shares state with
 * another except through the database. Change rows move through the Status column:
 * LoadPendingSceneAssetModifications turns unsynced Pending rows into InProgress and returns them,
 * LoadInProgressSceneAssetsModifications re-reads that InProgress set without changing it, and
 * AddSceneAssetModifications marks the listed rows Done with the server timestamp and stores
 * changes that came from the server. SetSyncTimestamp clears the new-scene flag that
 * MarkAsNewIfApplicable sets, and IsSynced and IsNewScene read those same keys back.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Writes a loaded asset group back only if its stored row still carries the Timestamp the
        /// object was loaded with, and gives it a fresh Timestamp on success.
        /// </summary>
        public async Task UpdateRmpAssetGroup(JalvorixTeams.models.assets.RmpAssetGroup rmpAssetGroup)
        {
            // Only the persistence subtype carries the Id and Timestamp that the WHERE clause
            // needs, so any other RmpAssetGroup is rejected before the database is touched.
            if (!(rmpAssetGroup is DbRmpAssetGroup dbRmpAssetGroup))
            {
                throw new ArgumentException("Argument must be of type DbRmpAssetGroup", nameof(rmpAssetGroup));
            }

            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;
                    dbCommand.CommandType = CommandType.Text;

                    // Matching on both Id and the old Timestamp is the optimistic concurrency
                    // check: if another writer has already saved this group, its Timestamp differs
                    // and no row is updated.
                    dbCommand.CommandText = @"UPDATE [RmpAssetGroups] SET
                                      [Name] = @name,
                                      [LastModified] = @lastModified,
                                      [IsDeleted] = @isDeleted,
                                      [Operation] = @operation,
                                      [LocalSyncTimestamp] = @localSyncTimestamp,
                                      [asset_ids] = @asset_ids,
                                      [localLastModified] = @localLastModified,
                                      [Timestamp] = @timestamp
                                      WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";

                    // A null name is passed as DBNull so the column is written as SQL NULL;
                    // operation is handled the same way below.
                    dbCommand.Parameters.AddWithValue("@name", (object)dbRmpAssetGroup.name ?? DBNull.Value);
                    dbCommand.Parameters.AddWithValue("@lastModified", dbRmpAssetGroup.last_modified);
                    dbCommand.Parameters.AddWithValue("@isDeleted", dbRmpAssetGroup.is_deleted);
                    dbCommand.Parameters.AddWithValue("@operation", (object)dbRmpAssetGroup.operation ?? DBNull.Value);
                    dbCommand.Parameters.AddWithValue("@localSyncTimestamp", dbRmpAssetGroup.localSyncTimestamp);

                    // The ids are stored as one JSON array of their underlying values, so two ids
                    // with values "a" and "b" become ["a","b"]; a null asset_ids makes Select
                    // throw before anything is written.
                    dbCommand.Parameters.AddWithValue("@asset_ids", JsonConvert.SerializeObject(rmpAssetGroup.asset_ids.Select(x => x.Value)));
                    dbCommand.Parameters.AddWithValue("@localLastModified", rmpAssetGroup.localLastModified);

                    // Ticks of the current UTC time become the row's new concurrency token and
                    // must differ from the old one for the next check to mean anything.
                    long timestamp = DateTime.UtcNow.Ticks;
                    dbCommand.Parameters.AddWithValue("@timestamp", timestamp);

                    dbCommand.Parameters.AddWithValue("@id", dbRmpAssetGroup.Id);

                    dbCommand.Parameters.AddWithValue("@originalTimestamp", dbRmpAssetGroup.Timestamp);

                    int rowsAffected = await dbCommand.ExecuteNonQueryAsync();

                    // Zero rows means the Id is gone or the Timestamp moved on; throwing here
                    // skips Commit, so disposing the transaction rolls the update back.
                    if (rowsAffected != 1)
                    {
                        throw new SQLiteOptimisticConcurrencyException();
                    }

                    tx.Commit();

                    // The in-memory token is refreshed only after a successful commit, so a later
                    // update from the same object matches the stored row; after an exception it
                    // keeps the old token.
                    dbRmpAssetGroup.Timestamp = timestamp;
                }
            }
        }

        /// <summary>
        /// Returns this asset's change rows that are InProgress and not yet stamped with a server
        /// sync time, without altering them.
        /// </summary>
        public async Task<SceneAssetModifications> LoadInProgressSceneAssetsModifications(JalvorixTeams.models.ValueObjects.TeamId teamId,
                                                                                          JalvorixTeams.models.ValueObjects.ProjectId projectId,
                                                                                          JalvorixTeams.models.ValueObjects.SceneId sceneId,
                                                                                          JalvorixTeams.models.ValueObjects.AssetId assetId)
        {
            SceneAssetModifications result = new SceneAssetModifications();

            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;
                    dbCommand.CommandType = CommandType.Text;

                    dbCommand.CommandText = @"SELECT m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], m.[SyncTimestamp], m.[property_change_base64] FROM [AssetChanges] AS m " +
                                            " WHERE m.[TeamId] = @teamId AND m.[ProjectId] = @projectId AND m.[SceneId] = @sceneId AND m.[AssetId] = @assetId AND " +
                                            "m.[SyncTimestamp] = @lastSyncTimestamp AND m.[Status] = @status";

                    dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
                    dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
                    dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
                    dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
                    // A SyncTimestamp of 0 marks rows that AddSceneAssetModifications has not yet
                    // stamped with a server timestamp.
                    dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", 0);
                    dbCommand.Parameters.AddWithValue("@status", (int)SyncingStatus.InProgress);


                    using (SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync())
                    {
                        while (await dbReader.ReadAsync()) //successReaderStep
                        {
                            // The column list matches the one in the other two loaders, since all
                            // three feed the same row reader.
                            result.assetChanges.Add(ReadSceneAssetModification(dbReader));
                        }
                                       
                        // This is a read only, so the transaction is disposed without Commit and
                        // nothing in the database changes.
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Records a finished sync for one asset in a single transaction: updates the asset row,
        /// marks the sent local changes Done, and stores the server's changes.
        /// </summary>
        public async Task AddSceneAssetModifications(
            JalvorixTeams.models.assets.RmpAsset rmpAsset,
            long localSyncTimestamp,
            long serverSyncTimestamp,
            SceneAssetModifications pendingLocalAssetModifications,
            SceneAssetSyncedModifications onlineModifications
        )
        {
            if (!(rmpAsset is DbRmpAsset dbRmpAsset))
            {
                throw new ArgumentException("Argument must be of type DbRmpAsset", nameof(rmpAsset));
            }

            // The pending set is not checked here; only the online set has an explicit null guard.
            if (onlineModifications == null)
            {             
                throw new ArgumentNullException(nameof(onlineModifications));
            }

            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    // One tick value is shared by the asset row and every change row touched
                    // below, so all writes of this sync carry the same Timestamp.
                    long concurrencyTimestamp = DateTime.UtcNow.Ticks;

                    // The helper runs on the same command and transaction, so its writes commit or
                    // roll back together with the change-row writes that follow.
                    await UpdateRmpAsset(dbCommand, dbRmpAsset, concurrencyTimestamp, dbRmpAsset.last_modified, dbRmpAsset.localLastModified, localSyncTimestamp, serverSyncTimestamp);

                    // loop pending local here and update changeLogs
                    dbCommand.CommandText =
                    "UPDATE [AssetChanges] SET " +
                    "[Timestamp] = @timestamp," +
                    "[syncTimestamp] = @syncTimestamp," +
                    "[Status] = @status " +
                    "WHERE [changeUId] = @changeUId";

                    // The command is reused, so the parameters left by the asset update must go
                    // before the change-row parameters are declared.
                    dbCommand.Parameters.Clear();

                    // Update the prepared command parameters
                    dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                    dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
                    dbCommand.Parameters.Add("@status", SqliteType.Integer);
                    dbCommand.Parameters.Add("@changeUId", SqliteType.Text);

                    // Prepared once with typed parameters; the loop only rebinds values, so each
                    // pending change costs one execution and no re-parse.
                    dbCommand.Prepare();

                    foreach (SceneAssetModification modification in pendingLocalAssetModifications.assetChanges)
                    {
                        dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
                        dbCommand.Parameters["@syncTimestamp"].Value = serverSyncTimestamp;
                        dbCommand.Parameters["@status"].Value = (int)SyncingStatus.Done;
                        // Rows are found by change uid alone; a uid with no row updates nothing
                        // and raises no error.
                        dbCommand.Parameters["@changeUId"].Value = modification.id;

                        await dbCommand.ExecuteNonQueryAsync();
                    }

                    // Reconfigures the same shared command for the insert helper used in the next
                    // loop, replacing the UPDATE text and parameters above.
                    PrepareInsertOrUpdateAssetChangeCommand(dbCommand);

                    // loop online updates here and insert them
                    foreach (SceneAssetModification modification in onlineModifications.assetChanges)
                    {
                        // Server changes are stored already Done, under this asset's team,
                        // project, scene and asset ids, so the pending and in-progress loaders
                        // never pick them up.
                        await ExecuteInsertAssetChangeAsync(rmpAsset.team_id, rmpAsset.project_id,
                                                            rmpAsset.scene_id, rmpAsset.asset_id, dbCommand,
                                                            concurrencyTimestamp, modification, SyncingStatus.Done);
                    }

                    // Commit happens only after every step, so a failure in the asset update or
                    // any change write leaves the database as it was.
                    tx.Commit();

                    // The object's sync fields and Timestamp change only after the commit, keeping
                    // it in step with the stored row for the next optimistic update.
                    dbRmpAsset.localSyncTimestamp = localSyncTimestamp;
                    dbRmpAsset.server_sync_ts = serverSyncTimestamp;
                    dbRmpAsset.Timestamp = concurrencyTimestamp;
                }
            }
        }

        /// <summary>
        /// Applies a status and server sync timestamp to each change by uid in one transaction, so
        /// either all listed rows change or none do.
        /// </summary>
        public async Task UpdateSceneAssetsModificationsStatuses(IEnumerable<AssetModificationSyncingStatus> items)
        {
            // The sequence is copied to a list unless it already is one, so a lazy source is
            // enumerated only once; a null source makes ToList throw.
            List<AssetModificationSyncingStatus> changesList = items as List<AssetModificationSyncingStatus> ?? items.ToList();

            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.CommandText = "UPDATE [AssetChanges] SET [Status] = @status, [SyncTimestamp] = @syncTimestamp, [Timestamp] = @timestamp WHERE [ChangeUId] = @uid";
                    dbCommand.Parameters.Add("@status", SqliteType.Integer);
                    dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
                    dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                    dbCommand.Parameters.Add("@uid", SqliteType.Text);
                    dbCommand.Prepare();

                    // One timestamp is taken for the whole batch, so every row updated here shares
                    // the same Timestamp value.
                    long timestamp = DateTime.UtcNow.Ticks;

                    foreach (AssetModificationSyncingStatus change in changesList)
                    {
                        dbCommand.Parameters["@status"].Value = (int)change.SyncingStatus;
                        dbCommand.Parameters["@syncTimestamp"].Value = change.SyncTimestamp;
                        dbCommand.Parameters["@timestamp"].Value = timestamp;
                        dbCommand.Parameters["@uid"].Value = change.Id;

                        // A uid with no matching row updates nothing silently; an empty list just
                        // commits an empty transaction.
                        await dbCommand.ExecuteNonQueryAsync();
                    }

                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Reports whether the scene is still flagged new in [_Info]; a null or blank value yields
        /// false, and only a value equal to TRUE_KEY yields true.
        /// </summary>
        public async Task<bool> IsNewScene()
        {
            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;

                    string isNewSceneValue = await GetInfoWithKey(dbCommand, IS_NEW_SCENE_KEY);
                    return !string.IsNullOrWhiteSpace(isNewSceneValue) && isNewSceneValue == TRUE_KEY;
                }
            }
        }

        /// <summary>
        /// Writes the new-scene flag only when the key is absent, so an existing value, such as the
        /// FALSE_KEY stored by SetSyncTimestamp, is never overwritten.
        /// </summary>
        public async Task MarkAsNewIfApplicable()
        {
            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;

                    // Use ON CONFLICT DO NOTHING SQLite syntax
                    // Inspired by Postgres syntax: https://www.postgresqltutorial.com/postgresql-tutorial/postgresql-upsert/
                    dbCommand.CommandText = @"
                    INSERT INTO [_Info] ([Key], [Value], [CreatedUtc], [UpdatedUtc])
                    VALUES (@key, @value, @timestamp, @timestamp)
                    ON CONFLICT ([Key]) DO NOTHING";

                    dbCommand.Parameters.Clear();
                    dbCommand.Parameters.AddWithValue("@key", IS_NEW_SCENE_KEY);
                    dbCommand.Parameters.AddWithValue("@value", TRUE_KEY);
                    // CreatedUtc and UpdatedUtc share the same tick value because the row is being
                    // created now.
                    dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);

                    await dbCommand.ExecuteNonQueryAsync();

                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Counts asset rows to tell whether anything has been stored locally, regardless of sync
        /// state.
        /// </summary>
        public async Task<bool> HasLocalData()
        {
            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;
                    dbCommand.CommandType = CommandType.Text;

                    dbCommand.CommandText = @"SELECT COUNT(1) FROM [RmpAssets]";

                    object assetCount = await dbCommand.ExecuteScalarAsync();

                    // SQLite returns COUNT as a 64-bit integer, which is why the scalar is unboxed
                    // as long.
                    return (long)assetCount != 0;
                }
            }
        }

        /// <summary>
        /// Any non-blank stored sync timestamp counts as synced, including "0"; the numeric value
        /// itself is not checked.
        /// </summary>
        public async Task<bool> IsSynced()
        {
            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;

                    string syncTimestamp = await GetInfoWithKey(dbCommand, SYNC_TIMESTAMP_KEY);
                    return !string.IsNullOrWhiteSpace(syncTimestamp);
                }
            }
        }

        /// <summary>
        /// Clears the new-scene flag and stores the sync time in one transaction, so the two keys
        /// never disagree after a commit.
        /// </summary>
        public async Task SetSyncTimestamp(long timestamp)
        {
            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;

                    await AddOrUpdateInfoWithKey(dbCommand, IS_NEW_SCENE_KEY, FALSE_KEY);
                    // The long is stored as text with no decimals or separators, so 638000 is
                    // written as "638000".
                    await AddOrUpdateInfoWithKey(dbCommand, SYNC_TIMESTAMP_KEY, timestamp.ToString("F0"));

                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Claims this asset's unsynced Pending changes by moving them to InProgress, then returns
        /// all InProgress unsynced rows, including any claimed by an earlier call and not yet
        /// finished.
        /// </summary>
        public async Task<SceneAssetModifications> LoadPendingSceneAssetModifications(JalvorixTeams.models.ValueObjects.TeamId teamId,
                                                                                      JalvorixTeams.models.ValueObjects.ProjectId projectId,
                                                                                      JalvorixTeams.models.ValueObjects.SceneId sceneId,
                                                                                      JalvorixTeams.models.ValueObjects.AssetId assetId)
        {
            SceneAssetModifications result = new SceneAssetModifications();

            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;
                    dbCommand.CommandType = CommandType.Text;

                    // Two statements run in one batch: the UPDATE executes first, so the SELECT
                    // that follows already sees the rows it just switched to InProgress.
                    dbCommand.CommandText = @"UPDATE [AssetChanges] SET
                                       [Status] = @status
                                       WHERE
                                       [TeamId] = @teamId AND
                                       [ProjectId] = @projectId AND
                                       [SceneId] = @sceneId AND
                                       [AssetId] = @assetId AND
                                       [SyncTimestamp] = @lastSyncTimestamp AND
                                       [Status] = @pendingStatus;
                                       SELECT m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], m.[SyncTimestamp], m.[property_change_base64]
                                       FROM [AssetChanges] AS m
                                       WHERE
                                       m.[TeamId] = @teamId AND
                                       m.[ProjectId] = @projectId AND
                                       m.[SceneId] = @sceneId AND
                                       m.[AssetId] = @assetId AND
                                       m.[SyncTimestamp] = @lastSyncTimestamp AND
                                       m.[Status] = @status;";


                    dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
                    dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
                    dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
                    dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
                    // Only rows still at 0 are claimed, so changes already stamped with a server
                    // sync time stay out of the claim.
                    dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", 0);
                    dbCommand.Parameters.AddWithValue("@pendingStatus", (int)SyncingStatus.Pending);
                    dbCommand.Parameters.AddWithValue("@status", (int)SyncingStatus.InProgress);


                    using (SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync())
                    {
                        while (await dbReader.ReadAsync()) //successReaderStep
                        {
                            result.assetChanges.Add(ReadSceneAssetModification(dbReader));
                        }

                        // Commit comes after all rows are read; if reading throws, the claim is
                        // rolled back and the rows stay Pending.
                        tx.Commit();

                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the asset's last server sync time together with its change rows synced after the
        /// given time, read from two result sets of one batch.
        /// </summary>
        private async Task<SceneAssetModifications> LoadSceneAssetModifications(JalvorixTeams.models.ValueObjects.AssetId assetId, long lastSyncTimestamp)
        {
            SceneAssetModifications result = new SceneAssetModifications();

            using (SqliteConnection dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                using (SqliteTransaction tx = dbConnection.BeginTransaction())
                using (SqliteCommand dbCommand = dbConnection.CreateCommand())
                {
                    dbCommand.Transaction = tx;
                    dbCommand.CommandType = CommandType.Text;

                    // The first statement feeds lastSyncTimestamp and the second the changes; the
                    // reader must take them in that order.
                    dbCommand.CommandText = @"SELECT [server_sync_ts] FROM [RmpAssets] WHERE [AssetId] = @assetId;
                                       SELECT m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], m.[SyncTimestamp], m.[property_change_base64]
                                       FROM [AssetChanges] AS m WHERE m.[AssetId] = @assetId AND m.[SyncTimestamp] > @lastSyncTimestamp";

                    dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
                    dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", lastSyncTimestamp);

                    using (SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync())
                    {
                        // Server timestamp of last sync of scene asset
                        if (await dbReader.ReadAsync()) //successReaderStep
                        {
                            // If no asset row matches, lastSyncTimestamp keeps its default; if
                            // several match, only the first is read.
                            result.lastSyncTimestamp = dbReader.GetInt64(0);
                        }

                        // Scene asset changelogs
                        if (await dbReader.NextResultAsync()) //successNextResultStep
                        {
                            while (await dbReader.ReadAsync()) //successReaderStep
                            {
                                result.assetChanges.Add(ReadSceneAssetModification(dbReader));
                            }
                        }

                        return result;
                    }
                }
            }
        }
    }
}
