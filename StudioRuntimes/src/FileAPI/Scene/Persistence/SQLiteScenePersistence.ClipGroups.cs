/*
 * Stores a clip group as scene files plus SQLite rows. CreateSceneAssetGroupAssets passes its
 * arguments on to WriteClipGroupAsync. That method checks that the ids match the group asset,
 * writes one file per dependency and then one for the group itself. Inside a single transaction it
 * inserts a row for every written asset and a group row listing their ids, commits, and returns
 * the group with the inserted assets attached. IMigration describes a versioned migration with
 * before, main and after steps.
 */
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Helper.IO;
using Microsoft.Data.Sqlite;
using Entities;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Each migration carries a Version and three async hooks, each given the persistence
        /// instance to act on.
        /// </summary>
        private interface IMigration
        {
            Version Version { get; }

            Task BeforeMigration(SQLiteScenePersistence persistence);

            Task Migrate(SQLiteScenePersistence persistence);

            Task AfterMigration(SQLiteScenePersistence persistence);
        }

        public Task<RmpAssetGroup> CreateSceneAssetGroupAssets(ClipGroup sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, FolderId folderId,
            RmpAsset rmpAsset, List<RmpAsset> rmpDependencies, IProgress<float> progressCallback = null)
        {
            // The group asset already carries its folder id, so folderId is not needed here.
            return WriteClipGroupAsync(teamId, rmpAsset, projectId, sceneId, rmpDependencies, sceneElement, groupId);
        }

        private async Task<RmpAssetGroup> WriteClipGroupAsync(
            TeamId teamId,
            RmpAsset rmpAsset,
            ProjectId projectId,
            SceneId sceneId,
            List<RmpAsset> rmpDependencies, 
            ClipGroup sceneElement,
            String groupId)
        {
            // Each id must be non-null and equal the matching id on rmpAsset, so every file and
            // row is stored under the asset's own team, project and scene.
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));
            if (teamId != rmpAsset.team_id) throw new InvalidOperationException("Team mismatch");
            if (projectId == null) throw new ArgumentNullException(nameof(projectId));
            if (projectId != rmpAsset.project_id) throw new InvalidOperationException("Project mismatch");
            if (sceneId == null) throw new ArgumentNullException(nameof(sceneId));
            if (sceneId != rmpAsset.scene_id) throw new InvalidOperationException("Scene mismatch");
            // A whitespace-only groupId is rejected here with ArgumentNullException, the same as
            // null.
            if (String.IsNullOrWhiteSpace(groupId)) throw new ArgumentNullException(nameof(groupId));
            if (rmpAsset == null) throw new ArgumentNullException(nameof(rmpAsset));
            if (rmpDependencies == null) throw new ArgumentNullException(nameof(rmpDependencies));

            var writtenAssets = new List<RmpAsset>();
            // Dependency i is paired by position with clip i of the group, so dependency 0 gets
            // GetClipAt(0); the list order has to match the clip order.
            for (int i = 0; i < rmpDependencies.Count; i++)
            {
                var rmpDependency = rmpDependencies[i];
                string path = GetSceneFileFullPath(teamId, projectId, sceneId, rmpDependency.asset_id);
                var data = _sceneAssetDataSerializer.Serialize<BaseClip>(sceneElement.GetClipAt(i));
                await IOHelper.WriteToFileAsync(path, data);
                writtenAssets.Add(rmpDependency);
            }
            // The group's own file is written after its clips and appended last, so asset_ids
            // comes out as, for example, [dep0, dep1, group].
            await IOHelper.WriteToFileAsync(GetSceneFileFullPath(teamId, projectId, sceneId, rmpAsset.asset_id), _sceneAssetDataSerializer.Serialize(sceneElement));
            writtenAssets.Add(rmpAsset);

            var insertedAssets = new List<RmpAsset>();
            DbRmpAssetGroup createdAssetGroup = null;
            // All files are already on disk here; if an insert throws before Commit, the
            // transaction is disposed uncommitted and its rows are rolled back, but the files
            // stay.
            await using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                await using var dbTransaction = dbConnection.BeginTransaction();
                await using (var insertAssetCommand =
                             CreateInsertRmpAssetCommand(dbConnection, dbTransaction))
                {
                    // The Unix timestamp fills created_at and last_modified, and one tick value is
                    // passed to every insert so all rows from this call share it.
                    var timestamp = TimestampHelper.GetUnixNow();
                    var sqliteSubSecondTime = DateTime.UtcNow.Ticks;
                    foreach (var writtenAsset in writtenAssets)
                    {
                        // The rows returned by the insert are collected instead of the input
                        // objects, and they are what the returned group carries.
                        insertedAssets.Add(await ExecuteInsertRmpAssetAsync(insertAssetCommand, writtenAsset, sqliteSubSecondTime));
                    }

                    await using var insertAssetGroupCommand =
                        CreateInsertRmpAssetGroupCommand(dbConnection, dbTransaction);
                    createdAssetGroup = await ExecuteInsertRmpAssetGroupAsync(insertAssetGroupCommand, new RmpAssetGroup()
                    {
                        team_id = teamId,
                        project_id = projectId,
                        scene_id = sceneId,
                        group_id = groupId,
                        name = sceneElement.name,
                        last_modified = timestamp,
                        created_at = timestamp,
                        asset_ids = writtenAssets.Select(x => x.asset_id).ToList()
                    }, sqliteSubSecondTime);

                    // The return inside the using blocks disposes the command, transaction and
                    // connection only after the commit has succeeded.
                    dbTransaction.Commit();
                    createdAssetGroup.assets = insertedAssets;
                    return createdAssetGroup;
                }
            }
        }
    }
}
