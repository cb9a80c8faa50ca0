/*
 * Keeps a scene's local store and its remote copy in step. Each sync loads the scene data on both
 * sides and pairs up textures, assets and asset groups by how they differ. Every pair is then
 * applied in the direction its status names, by creating, deleting or updating on the local or
 * remote SceneAPI, after which property modifications are exchanged and replayed onto the loaded
 * scene's world. Requests arrive through RequestSync, called directly or from attached SceneAPI
 * events, and wait in a concurrent queue until ProcessSyncQueue drains them per scene, retrying on
 * optimistic concurrency conflicts. The public scenes list holds only the SyncedScene entries of
 * the current pass, since each pass clears it first, and SetDashboardSyncingInstance must run
 * before any request because queuing resets that instance's timer.
 */
using Entities;
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Helper;
using EntityTypes;
using EntityTypes.Folders;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using JalvorixTeams.models.assets;
using Jalvorix.Configuration;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Managers;
using StudioRuntimes.Syncing.Pair;
using Entities.Persistence.Texture;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Only the sync queue is a concurrent collection; the attachment map and the scenes list are
    /// plain collections used without locking.
    /// </summary>
    public class SceneSyncing : ISceneSyncing
    {
        // How many times do we want to retry syncing an asset?
        private const int MAX_TRIES_COUNT = 10;

        /// <summary>
        /// Settings key read once in the constructor; its value replaces the 5000 ms default used
        /// as the timer delay for requests that are not immediate.
        /// </summary>
        private const string SYNC_DELAY_IN_MILLISECONDS_KEY = "SceneSyncing.SyncDelayInMilliseconds";

        private static bool s_syncingInCallbackThread;

        /// <summary>
        /// Raised at the start of each scene sync with the scene id, before the remote SceneAPI is
        /// created.
        /// </summary>
        public event EventHandler<SyncingSceneStartedArgs> onSyncingStarted;
        /// <summary>
        /// Carries overall progress between 0 and 1 for a single-scene sync, and a single 0 at the
        /// start of a modified-local-scenes pass.
        /// </summary>
        public event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        /// <summary>
        /// Raised from a finally block after every scene sync, with the exception on a general
        /// failure and null on success, on a not-found skip or on a concurrency abort.
        /// </summary>
        public event EventHandler<SyncingSceneCompletedArgs> onSyncingCompleted;

        /// <summary>
        /// The readonly field can still be assigned in the constructor, which is where the setting
        /// overrides this default.
        /// </summary>
        private readonly int _syncDelayInMilliseconds = 5000;
        /// <summary>
        /// Filled by RequestSync and drained in one go by ProcessSyncQueue; the concurrent queue
        /// lets requests be added while a drain runs.
        /// </summary>
        private readonly ConcurrentQueue<SyncSceneQueueData> _syncQueue = new ConcurrentQueue<SyncSceneQueueData>();
        /// <summary>
        /// Maps a (team, project, scene) key to the SceneAPI whose onSyncRequested events this
        /// instance handles; each key holds one API and the latest attach wins.
        /// </summary>
        private Dictionary<(TeamId teamId, ProjectId projectId, SceneId sceneId), SceneAPI> _attachedSceneAPIs = new Dictionary<(TeamId teamId, ProjectId projectId, SceneId sceneId), SceneAPI>();

        private readonly SceneManager _sceneManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Builds the server-side SceneAPI for a scene; it is awaited anew at the start of every
        /// sync and every IsFullySynced check.
        /// </summary>
        private readonly Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> _remoteSceneAPIFactory;
        private readonly IScenePersistenceFactory _localScenePersistenceFactory;
        private readonly IInternetConnectivityManager _connectivityManager;
        private readonly LocalTextureLibrary _localTextureLibrary;
        private readonly ICommercialManager _commercialManager;
        /// <summary>
        /// Owner of the sync timer; set once through SetDashboardSyncingInstance and dereferenced
        /// by ResetSyncTimer, so it must be set before RequestSync is called.
        /// </summary>
        private DashboardSyncing _dashboardSyncing;

        /// <summary>
        /// SyncedScene entries of the pass in progress; both sync entry points clear it first, and
        /// a finished scene is removed unless KeepSceneAfterSync is set.
        /// </summary>
        public EventList<SyncedScene> scenes { get; } = new EventList<SyncedScene>();

        public SceneSyncing(ILogger logger, Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> remoteSceneAPIFactory, SceneManager sceneManager, IScenePersistenceFactory localScenePersistenceFactory, IInternetConnectivityManager connectivityManager, LocalTextureLibrary localTextureLibrary, ICommercialManager commercialManager, ISettings settings = null)
        {
            _logger = logger.ForContext<SceneSyncing>();
            _remoteSceneAPIFactory = remoteSceneAPIFactory;
            _sceneManager = sceneManager;
            _localScenePersistenceFactory = localScenePersistenceFactory;
            _connectivityManager = connectivityManager;
            _localTextureLibrary = localTextureLibrary;
            _commercialManager = commercialManager;
            // Without a settings object the null-conditional yields null and the ?? keeps 5000;
            // otherwise GetValue receives the current default as its fallback.
            _syncDelayInMilliseconds = settings?.GetValue(SYNC_DELAY_IN_MILLISECONDS_KEY, _syncDelayInMilliseconds) ?? _syncDelayInMilliseconds;
        }

        /// <summary>
        /// One-time injection: a second call throws InvalidOperationException and a null argument
        /// throws ArgumentNullException, leaving the field unchanged in both cases.
        /// </summary>
        internal void SetDashboardSyncingInstance(DashboardSyncing dashboardSyncing)
        {
            if (_dashboardSyncing != null)
            {
                throw new InvalidOperationException("DashboardSyncing instance is already set.");
            }

            _dashboardSyncing = dashboardSyncing ?? throw new ArgumentNullException(nameof(dashboardSyncing));
        }

        /// <summary>
        /// Returns null rather than throwing when nothing is attached under that exact team,
        /// project and scene key.
        /// </summary>
        public SceneAPI TryGetAttachedSceneAPI(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            if (!_attachedSceneAPIs.TryGetValue((teamId, projectId, sceneId), out var sceneAPI))
            {
                return null;
            }

            return sceneAPI;
        }

        public void AttachEvents(SceneAPI sceneAPI, TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            // Detaching first removes an earlier subscription of this handler and this instance's
            // map entry, so attaching the same SceneAPI again leaves one handler and one key.
            DetachEvents(sceneAPI);
            sceneAPI.onSyncRequested += SceneAPI_onSyncRequested; // -= handled by DetachEvents in AttachEvents
            _attachedSceneAPIs[(teamId, projectId, sceneId)] = sceneAPI;
        }

        public void DetachEvents(SceneAPI sceneAPI)
        {
            sceneAPI.onSyncRequested -= SceneAPI_onSyncRequested;

            // SingleOrDefault throws InvalidOperationException if the same SceneAPI instance is
            // stored under more than one key.
            var kv = _attachedSceneAPIs.SingleOrDefault(x => x.Value == sceneAPI);
            _attachedSceneAPIs.Remove(kv.Key);
        }

        /// <summary>
        /// Sync a specific scene into the local data store.
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="projectId"></param>
        /// <param name="sceneId"></param>
        /// <param name="localSceneAPI"> for the specific scene</param>
        internal async Task SyncSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId, SceneAPI localSceneAPI, bool stopOnRemoteChanges = false, IProgress<SyncProgressEventArgs> progress = null)
        {
            // Clearing here means the list shows only this scene while it syncs, and entries from
            // any earlier pass are dropped.
            scenes.Clear();

            // The disposable returned by Lock is released only when the method returns, on success
            // or exception, so loading, comparing and applying all run under the local scene's
            // lock.
            using var unlockSyncWrite = await localSceneAPI.Lock();

            // The scene starts Pending and is seeded with the locally modified assets, so they
            // lead the item list; SyncSceneAssets later appends only pairs whose IDs are not
            // already present.
            var syncedScene = new SyncedScene(teamId, projectId, sceneId, SyncItemStatus.Pending);
            var localSceneData = await localSceneAPI.LoadSceneData(teamId, projectId, sceneId);
            var modifiedAssets = await SceneAPI.GetModifiedSceneAssets(localSceneData);
            syncedScene.syncingItems.AddRange(modifiedAssets);
            scenes.Add(syncedScene);

            // Each progress event goes both to the instance-wide onSyncingProgress event and to
            // the caller's own IProgress, if one was passed.
            await SyncSceneData(syncedScene, localSceneData, localSceneAPI, progressEvent =>
            {
                onSyncingProgress?.Invoke(this, progressEvent); // let global listener know
                progress?.Report(progressEvent); // let local listener know
            }, stopOnRemoteChanges: stopOnRemoteChanges);
        }

        /// <summary>
        /// Sync a specific scene into the local data store.
        /// </summary>
        private async Task SyncSceneData(SyncedScene syncedScene, SceneData localSceneData, SceneAPI localSceneAPI,
            Action<SyncProgressEventArgs> reportProgress, bool stopOnRemoteChanges)
        {
            // Stays null unless a general exception is caught, so the completed event reports null
            // for success, for a not-found skip and for a concurrency abort.
            Exception theException = null;
            try
            {
                onSyncingStarted?.Invoke(this, new SyncingSceneStartedArgs(syncedScene.sceneId));

                syncedScene.SetSyncStatus(SyncItemStatus.InProgress);

                _logger.Information("Start syncing scene {sceneId} in project {projectId} and team {teamId}", syncedScene.sceneId, syncedScene.projectId, syncedScene.teamId);

                // The remote API is built for each sync from the scene key.
                var remoteSceneAPI = await _remoteSceneAPIFactory(syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId);

                SceneData remoteSceneData;
                try
                {
                    remoteSceneData = await remoteSceneAPI.LoadSceneData(syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId);
                }
                catch (ApiException apiException) when (apiException.Result == ApiException.ApiResult.NotFound)
                {
                    // A scene missing on the server is not an error: nothing is synced, no
                    // timestamp is written, and the finally block still reports completion without
                    // an exception.
                    _logger.Information("Skip scene syncing because scene not found on the server.");
                    if (!FeatureFlags.NewSyncingFramework.KeepSceneAfterSync)
                    {
                        scenes.Remove(syncedScene);
                    }
                    return;
                }

                // Any item failure surfaces here as an AggregateException, which the general catch
                // turns into a Failed status before rethrowing it.
                await SyncSceneAssets(syncedScene.teamId, syncedScene.projectId, syncedScene.sceneId, localSceneData,
                    remoteSceneData, localSceneAPI, remoteSceneAPI, reportProgress, stopOnRemoteChanges);

                // Written only after SyncSceneAssets returns without throwing; a failed item makes
                // it throw, so the timestamp is not updated in that case.
                await localSceneAPI.SetSyncTimestamp(TimestampHelper.GetUnixNow());

                syncedScene.SetSyncStatus(SyncItemStatus.Completed);

                if (!FeatureFlags.NewSyncingFramework.KeepSceneAfterSync)
                {
                    scenes.Remove(syncedScene);
                }
            }
            catch (SQLiteOptimisticConcurrencyException)
            {
                // If there's an optimistic concurrency issue, we just want to abort, because another attempt is most likely in the queue
                throw;
            }
            catch (Exception exception)
            {
                // The exception is kept for the finally block, recorded on the scene, logged at
                // Fatal level and then rethrown to the caller.
                theException = exception;
                syncedScene.SetSyncStatus(SyncItemStatus.Failed, theException);
                _logger.Fatal(exception, "Failed to sync scene {sceneId} in project {projectId} and team {teamId}", syncedScene.sceneId, syncedScene.projectId, syncedScene.teamId);
                throw;
            }
            finally
            {
                // Runs on every exit path, including the not-found return and both rethrows.
                RaiseSyncingCompleted(new SyncingSceneCompletedArgs(syncedScene.sceneId, theException));
                _logger.Information("Syncing done for scene {sceneId} in project {projectId} and team {teamId}", syncedScene.sceneId, syncedScene.projectId, syncedScene.teamId);
            }
        }

        /// <summary>
        /// Checks that the local and remote data agree, mostly by throwing. A non-empty pair list
        /// from either comparison, a difference in modification count, an asset missing remotely or
        /// a differing server_sync_ts each raise an Exception whose message names the mismatch.
        /// Otherwise it returns true; it takes no lock and writes nothing.
        /// </summary>
        internal async Task<bool> IsFullySynced(TeamId teamId, ProjectId projectId, SceneId sceneId, SceneAPI localSceneAPI)
        {
            var remoteSceneAPI = await _remoteSceneAPIFactory(teamId, projectId, sceneId);
            var remoteSceneData = await remoteSceneAPI.LoadSceneData(teamId, projectId, sceneId);
            var localSceneData = await localSceneAPI.LoadSceneData(teamId, projectId, sceneId);
            
            IReadOnlyList<RmpAsset> localSceneAssets = localSceneData.GetAllSceneAssets();
            IReadOnlyList<RmpAsset> remoteSceneAssets = remoteSceneData.GetAllSceneAssets();

            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();

            // Both helpers compare the same two asset lists, and any pair they return means the
            // two sides differ.
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatus(localSceneAssets, remoteSceneAssets));
            var modifiedPairs = SyncingHelper.CheckSyncingStatusForRmpAssets(localSceneAssets, remoteSceneAssets);

            if (syncingPairs.Count != 0 || modifiedPairs.Count != 0)
            {
                throw new Exception("RMP items count mismatch");
            }

            var isModificationsSynced = true;
            foreach (RmpAsset rmpAsset in localSceneAssets)
            {
                var onlineAssetModifications = await remoteSceneAPI.LoadSceneAssetModifications(rmpAsset.asset_id, -1);
                var localModification = await localSceneAPI.LoadSceneAssetModifications(rmpAsset.asset_id, -1);
                if (onlineAssetModifications != null || localModification != null)
                {
                    if (onlineAssetModifications.assetChanges.Count != localModification.assetChanges.Count)
                    {
                        isModificationsSynced = false;
                        throw new Exception("Modifications count mismatch");
                    }
                }
                // This is a linear search for each local asset, so the loop makes up to local
                // count times remote count comparisons.
                var remoteAsset = remoteSceneAssets.FirstOrDefault(x => x.asset_id == rmpAsset.asset_id);
                if (remoteAsset == null)
                {
                    throw new Exception("remote asset not found");
                }

                // Matching server_sync_ts values on both copies is the last condition for an asset
                // to count as synced.
                if (rmpAsset.server_sync_ts != remoteAsset.server_sync_ts)
                {
                    throw new Exception("remote & local asset not in sync");
                }

            }

            return isModificationsSynced;
        }

        /// <summary>
        /// Builds the list of differences for one scene and applies it item by item. Textures,
        /// assets and groups are each put into dictionaries keyed by id and compared with
        /// SyncingHelper to produce SyncingPair entries. Any pair not already among the scene's
        /// items is added as a Pending item. Each item is then synced in order, with its progress
        /// mapped into the scene's overall progress, and item failures are collected and rethrown
        /// together at the end.
        /// </summary>
        private async Task SyncSceneAssets(TeamId teamId, ProjectId projectId, SceneId sceneId,
            SceneData localSceneData, SceneData remoteSceneData, SceneAPI localSceneAPI, SceneAPI remoteSceneAPI,
            Action<SyncProgressEventArgs> reportProgress, bool stopOnRemoteChanges)
        {
            // Normally finds the entry the caller added; otherwise a new Pending entry is created
            // and registered under the same key.
            var scene = scenes.Find(x => x.teamId == teamId && x.projectId == projectId && x.sceneId == sceneId);
            if (scene == null)
            {
                scene = new SyncedScene(teamId, projectId, sceneId, SyncItemStatus.Pending);
                scenes.Add(scene);
            }

            // CHECK TEXTURES
            var localTextureAssets = localSceneData.GetAllSceneTextureAssets().ToDictionary(x => x.texture_id);
            // Keyed by texture_id, so a duplicate id on either side makes ToDictionary throw
            // ArgumentException, failing the whole scene before any item is synced.
            var onlineTextureAssets = remoteSceneData.GetAllSceneTextureAssets().ToDictionary(x => x.texture_id);

            // Textures pass through the generic comparison and also through a texture-specific one
            // that is given the local texture library.
            var syncingPairs = SyncingHelper.CheckSyncingStatus(localTextureAssets, onlineTextureAssets);
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatusForRmpTextures(localTextureAssets, onlineTextureAssets, _localTextureLibrary));


            // CHECK RMP ASSETS
            var localSceneAssets = localSceneData.GetAllSceneAssets().ToDictionary(x => x.asset_id.Value);
            // Keyed by the string behind asset_id, which matches the Dictionary<string, RmpAsset>
            // that SyncSceneAsset searches by item ID.
            var onlineSceneAssets = remoteSceneData.GetAllSceneAssets().ToDictionary(x => x.asset_id.Value);

            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatus(localSceneAssets, onlineSceneAssets));
            // All pairs land in one list; SyncSceneAsset applies the first pair whose asset ID
            // matches an item, so if two checks return pairs for the same ID, only the earlier one
            // is applied.
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatusForRmpAssets(localSceneAssets, onlineSceneAssets));

            // CHECK RMP ASSET GROUPS
            var localAssetGroups = localSceneData.GetAllSceneAssetGroups().ToDictionary(x => x.group_id);
            // Groups go only through the generic comparison.
            var onlineAssetGroups = remoteSceneData.GetAllSceneAssetGroups().ToDictionary(x => x.group_id);
            
            syncingPairs.AddRange(SyncingHelper.CheckSyncingStatus(localAssetGroups, onlineAssetGroups));
            
            // Add missing items to the SyncContext
            foreach (var item in syncingPairs)
            {
                // Every pair's asset is cast to RmpSceneAssetBase, so an asset of another type
                // throws InvalidCastException outside the per-item error handling. The ID check
                // keeps items seeded by the caller from being added twice, and new items carry the
                // pair's status.
                var asset = (RmpSceneAssetBase)item.GetAsset();
                if (scene.syncingItems.Any(x => x.RmpSceneAsset.ID == asset.ID) == false)
                {
                    scene.syncingItems.Add(new SyncingSceneItem(asset, SyncItemStatus.Pending, item.status));
                }
            }
            
            reportProgress(new SyncProgressEventArgs(0f));

            var exceptions = new List<Exception>();
            // Each item gets an equal share of the 0 to 1 range: with 4 items the step is 0.25,
            // and item index 2 reporting 0.5 yields (2 + 0.5) × 0.25 = 0.625. With no items the
            // step is infinite, but the loop never uses it.
            var progressStep = 1f / scene.syncingItems.Count;

            // With stopOnRemoteChanges set, any NewOnline pair ends the pass before anything is
            // written; the local SceneAPI raises its remote-changes event and the method returns
            // normally instead of throwing.
            if (syncingPairs.Any(x => x.status == SyncPairStatus.NewOnline) && stopOnRemoteChanges)
            {
                _logger.Warning("Detected remote changes. Skipping sync ...");
                localSceneAPI.RaiseRemoteChangesDetected();
                return;
            }

            // The count is fixed before the loop; no items are added to the list during it.
            var totalItems = scene.syncingItems.Count;
            for (int i = 0; i < totalItems; i++)
            {
                var syncingItem = scene.syncingItems[i];
                // A C# for loop shares its variable across iterations, so the lambda captures this
                // per-iteration copy; capturing i itself would report whatever value it holds when
                // the event fires.
                var index = i;
                _logger.Debug($"Syncing item {index + 1}/{totalItems} ({syncingItem.RmpSceneAsset.ID})");
                EventHandler<float> onProgressUpdated = (sender, f) =>
                    reportProgress(new SyncProgressEventArgs($"Syncing items {index + 1}/{totalItems}", (index + f) * progressStep)); // for each progress the last bit depends on which item is in focus
                // Subscribed only while this item runs, so progress the item reports outside that
                // window does not move the scene's progress.
                syncingItem.Progress.onProgressUpdated += onProgressUpdated;

                // Ordinary failures are caught inside and added to exceptions so the remaining
                // items still run; only an optimistic concurrency exception escapes and ends the
                // pass.
                await SyncSceneAsset(localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI, syncingItem,
                    syncingPairs, localSceneAssets, localAssetGroups, localTextureAssets, exceptions);
                
                // Unregister the progress callback
                syncingItem.Progress.onProgressUpdated -= onProgressUpdated;
            }

            // Completion is reported even when some items failed, before the aggregate exception
            // is thrown.
            reportProgress(new SyncProgressEventArgs(1f));


            // If any exceptions, let the caller know that the process has finished with errors
            if (exceptions.Count > 0)
            {
                throw new AggregateException($"Syncing Scene Assets for Scene:{sceneId} finished with errors", exceptions);
            }
        }

        /// <summary>
        /// Syncs one item. When a matching pair exists, that pair is applied through
        /// SyncSceneDataPair. Without one, nothing is transferred and only the local record's sync
        /// bookkeeping is refreshed in whichever of the asset, group or texture maps holds it.
        /// Progress is set to 0 at the start and to 1 on success, and the status ends as Completed
        /// or Failed.
        /// </summary>
        private async Task SyncSceneAsset(
            SceneData localSceneData,
            SceneData remoteSceneData,
            SceneAPI localSceneAPI,
            SceneAPI remoteSceneAPI,
            SyncingSceneItem syncingItem,
            List<SyncingPair<RmpAssetBase>> syncingPairs,
            Dictionary<string, RmpAsset> localSceneAssets,
            Dictionary<string, RmpAssetGroup> localAssetGroups,
            Dictionary<string, RmpTexture> localTextureAssets,
            List<Exception> exceptions)
        {
            syncingItem.SetStatus(SyncItemStatus.InProgress);
            syncingItem.Progress?.Report(0f);

            try
            {
                // -1 means no comparison produced a pair for this ID, as with an item seeded from
                // the locally modified assets.
                var index = syncingPairs.FindIndex(x => x.GetAsset().ID == syncingItem.RmpSceneAsset.ID);
                if (index != -1)
                {
                    // SYNCING EXISTING
                    var pair = syncingPairs[index];

                    _logger.Verbose("Syncing Asset:{AssetId}, Name:{AssetName}, Type:{AssetType} and PairStatus:{PairStatus} for Scene:{SceneId}, Project:{ProjectId}, Team:{TeamId}",
                    syncingItem.RmpSceneAsset.asset_id,
                    syncingItem.RmpSceneAsset.name,
                    syncingItem.RmpSceneAsset.GetType(),
                    pair.status,
                    syncingItem.RmpSceneAsset.scene_id,
                    syncingItem.RmpSceneAsset.project_id,
                    syncingItem.RmpSceneAsset.team_id);

                    await SyncSceneDataPair(pair, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI, syncingItem.Progress);
                }
                else
                {
                    _logger.Debug("Consolidating Asset: {AssetId}, Name: {AssetName}, Type: {AssetType} for Scene: {SceneId}, Project: {ProjectId}, Team: {TeamId}",
                    syncingItem.RmpSceneAsset.asset_id,
                    syncingItem.RmpSceneAsset.name,
                    syncingItem.RmpSceneAsset.GetType(),
                    syncingItem.RmpSceneAsset.scene_id,
                    syncingItem.RmpSceneAsset.project_id,
                    syncingItem.RmpSceneAsset.team_id);

                    // Do we have RmpAsset?
                    if (localSceneAssets.TryGetValue(syncingItem.RmpSceneAsset.ID, out var localRmpAsset))
                    {
                        // Copying last_modified into localLastModified and stamping the current
                        // time records the asset as synced; the update goes only to the local
                        // SceneAPI.
                        localRmpAsset.localLastModified = localRmpAsset.last_modified;
                        localRmpAsset.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpAsset(localRmpAsset, false);
                    }
                    // Do we have RmpAssetGroup?
                    else if (localAssetGroups.TryGetValue(syncingItem.RmpSceneAsset.ID, out var localRmpAssetGroup))
                    {
                        // Groups get the same bookkeeping, written through the group-specific
                        // local update.
                        localRmpAssetGroup.localLastModified = localRmpAssetGroup.last_modified;
                        localRmpAssetGroup.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.SceneSyncing_UpdateRmpAssetGroup(localRmpAssetGroup);

                    }
                    // Do we have RmpTexture?
                    else if (localTextureAssets.TryGetValue(syncingItem.RmpSceneAsset.ID, out var localRmpTexture))
                    {
                        // Textures get only a new sync timestamp here; their last_modified stays
                        // as it is.
                        localRmpTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        await localSceneAPI.UpdateRmpTexture(localRmpTexture);
                    }
                    else
                    {
                        // Reached when the ID is in none of the three local maps; the catch below
                        // records the exception as this item's failure.
                        throw new InvalidOperationException("This should not have happened.");
                    }
                }

                syncingItem.Progress?.Report(1f);
                syncingItem.SetStatus(SyncItemStatus.Completed);
            }
            catch (SQLiteOptimisticConcurrencyException)
            {
                // If there's an optimistic concurrency issue, we just want to abort, because another attempt is most likely in the queue
                throw;
            }
            catch (Exception exception)
            {
                _logger.WithSourceInfo().Warning(exception, "Failed to sync Asset: {AssetId}, Name: {AssetName}, Type: {AssetType} for Scene: {SceneId}, Project: {ProjectId}, Team: {TeamId}",
                        syncingItem.RmpSceneAsset.asset_id,
                        syncingItem.RmpSceneAsset.name,
                        syncingItem.RmpSceneAsset.GetType(),
                        syncingItem.RmpSceneAsset.scene_id,
                        syncingItem.RmpSceneAsset.project_id,
                        syncingItem.RmpSceneAsset.team_id);

                // On failure the progress drops back to 0 and the exception is kept for the
                // aggregate instead of being rethrown, so the loop in SyncSceneAssets continues.
                syncingItem.Progress?.Report(0f);
                syncingItem.SetStatus(SyncItemStatus.Failed, exception);

                exceptions.Add(exception);
            }
        }

        /// <summary>
        /// Splits at the first '/': "Category/Sub/Item" gives category "Category" and name
        /// "Sub/Item", and the category is parsed case-insensitively into FolderCategory. A path
        /// without '/' makes IndexOf return -1 and Substring throw ArgumentOutOfRangeException; an
        /// unknown category makes Enum.Parse throw ArgumentException.
        /// </summary>
        private static (FolderCategory folderCategory, string folderName) ExtractFolderCategoryFromFolderPath(string folderPath)
        {
            var splitterIndex = folderPath.IndexOf('/');
            var folderCategoryString = folderPath.Substring(0, splitterIndex);
            var folderName = folderPath.Substring(splitterIndex + 1);

            return ((FolderCategory)Enum.Parse(typeof(FolderCategory), folderCategoryString, true), folderName);
        }

        /// <summary>
        /// Creates the group on the destination API with the source group's id, name, member asset
        /// ids and last_modified, and returns the destination's result; a null group throws
        /// ArgumentNullException.
        /// </summary>
        private async Task<RmpAssetGroup> CreateSceneAssetGroup(RmpAssetGroup rmpAssetGroup, SceneAPI fromSceneAPI, SceneAPI toSceneAPI, IProgress<float> progressCallback)
        {
            if (rmpAssetGroup is null)
            {
                throw new ArgumentNullException(nameof(rmpAssetGroup));
            }

            var response = await toSceneAPI.CreateSceneAssetGroup(rmpAssetGroup.group_id, rmpAssetGroup.name, rmpAssetGroup.asset_ids.ToArray(), rmpAssetGroup.last_modified, false);
            return response;
        }

        /// <summary>
        /// Creates a copy of an asset on the destination API. An asset without a type is logged and
        /// rejected, and a folder is rebuilt from its folder_path without loading anything. Any
        /// other asset is loaded from the source API as the type mapped from its AssetType and
        /// written to the destination under the same folder id. Returns null when the loaded object
        /// is not a SceneElement, and callers then skip the modification exchange.
        /// </summary>
        private async Task<RmpAsset> CreateSceneAsset(
            RmpAsset assetToCreate,
            SceneAPI fromSceneAPI,
            SceneAPI toSceneAPI,
            IProgress<float> progressCallback = default)
        {
            if (String.IsNullOrWhiteSpace(assetToCreate.asset_type))
            {
                _logger.Fatal("Failed to create asset with Id: '{asset_id}' and Name: '{asset_name}' ",
                    assetToCreate.asset_id,
                    assetToCreate.name);
                throw new InvalidOperationException("Asset has no type.");
            }
            //! Folder case
            if (assetToCreate.AssetType == RmpAssetType.Folder)
            {
                var result = ExtractFolderCategoryFromFolderPath(assetToCreate.folder_path);
                return await toSceneAPI.CreateFolderAsset(assetToCreate.name, result.folderName, result.folderCategory, assetToCreate, false);
            }

            var type = RmpAsset.GetReflectedMessagePackType(assetToCreate.AssetType);

            var loaded = await fromSceneAPI.LoadAsset(type, assetToCreate.team_id, assetToCreate.project_id, assetToCreate.scene_id, assetToCreate.asset_id, progressCallback) as SceneElement;
            if (loaded == null)
            {
                return null; // Loaded object is invalid, so we cannot create on the other end
            }

            return await toSceneAPI.CreateSceneAsset(assetToCreate, loaded, assetToCreate.folder_id, progressCallback: progressCallback);
        }

        /// <summary>
        /// Transfers a texture by loading its data from the source API by asset id, texture id, md5
        /// and name, then creating it on the destination; a blank md5 is logged and throws before
        /// any load.
        /// </summary>
        private async Task CreateTextureAsset(RmpTexture assetToCreate, SceneAPI fromSceneAPI, SceneAPI toSceneAPI, IProgress<float> progressCallback = null)
        {
            // Sanity checks
            if (String.IsNullOrWhiteSpace(assetToCreate.md5))
            {
                _logger.Fatal("Failed to create asset with Id: '{texture_id}' and Name: '{asset_name}' ",
                    assetToCreate.texture_id,
                    assetToCreate.name);
                throw new InvalidOperationException("Asset has no md5 hash.");
            }

            var loaded = await fromSceneAPI.LoadTextureData(assetToCreate.asset_id, assetToCreate.texture_id, assetToCreate.md5, assetToCreate.name);
            await toSceneAPI.CreateTexture(assetToCreate, loaded, progressCallback: progressCallback);
        }

        /// <summary>
        /// Applies one difference according to its status. Deleted statuses remove the record on
        /// the other side, New statuses create it where it is missing, Modified statuses copy
        /// record fields across, and Diff statuses only exchange property modifications. Every
        /// RmpAsset branch except DeletedOnline ends in UpdateLocalModifiedPair, and an asset type
        /// a branch does not handle throws InvalidOperationException naming the type and the
        /// status.
        /// </summary>
        private async Task SyncSceneDataPair(SyncingPair<RmpAssetBase> pair, SceneData localSceneData, SceneData remoteSceneData, SceneAPI localSceneAPI, SceneAPI remoteSceneAPI, IProgress<float> progressCallback = null)
        {
            switch (pair.status)
            {
                // The server no longer has the item, so the local copy is deleted; assets and
                // textures pass the online record's last_modified with the delete.
                case SyncPairStatus.DeletedOnline:
                    {
                        // Result of this:
                        // * DELETE asset.
                        if (pair.onlineAsset is RmpAsset onlineAsset)
                        {
                            await localSceneAPI.DeleteSceneAsset((RmpAsset)pair.localAsset, onlineAsset.last_modified, raiseSync: false);
                        }
                        else if (pair.onlineAsset is RmpAssetGroup)
                        {
                            var localGroup = (RmpAssetGroup)pair.localAsset;
                            await localSceneAPI.DeleteSceneAssetGroup(localGroup, localGroup.asset_ids[localGroup.assets.Count - 1], raiseSync: false);
                        }
                        else if (pair.onlineAsset is RmpTexture onlineTexture)
                        {
                            var localTexture = (RmpTexture)pair.localAsset;
                            await localSceneAPI.DeleteTextureAsset(localTexture.asset_id, localTexture.texture_id, onlineTexture.last_modified, localTexture.md5);
                        }
                        else
                        {
                            throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
                // The item was deleted locally, so the server copy is removed; assets and textures
                // pass the local record's last_modified with the delete.
                case SyncPairStatus.DeletedLocal:
                    {
                        // Result of this:
                        // * DELETE asset.
                        // * Update local asset's sync time stamp.
                        if (pair.localAsset is RmpAsset localAsset)
                        {
                            _ = await remoteSceneAPI.DeleteSceneAsset((RmpAsset)pair.onlineAsset, localAsset.last_modified, raiseSync: false);
                            localAsset.localSyncTimestamp = TimestampHelper.GetUnixNow();
                            await UpdateLocalModifiedPair(localAsset.team_id, localAsset.project_id, localAsset.scene_id, localAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                        }
                        else if (pair.localAsset is RmpAssetGroup)
                        {
                            var remoteGroup = (RmpAssetGroup)pair.onlineAsset;
                            await remoteSceneAPI.DeleteSceneAssetGroup(remoteGroup, null, raiseSync: false);
                            remoteGroup.localSyncTimestamp = TimestampHelper.GetUnixNow();
                        }
                        else if (pair.localAsset is RmpTexture localTexture)
                        {
                            var remoteTexture = (RmpTexture)pair.onlineAsset;
                            await remoteSceneAPI.DeleteTextureAsset(remoteTexture.asset_id, remoteTexture.texture_id, localTexture.last_modified, remoteTexture.md5);
                            localTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                            await localSceneAPI.UpdateRmpTexture(localTexture);
                        }
                        else
                        {
                            throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
                // The item exists only locally, so it is created on the server, with the local API
                // supplying the entity or texture data.
                case SyncPairStatus.NewLocal:
                    {
                        // Result of this:
                        // * CREATE asset.
                        switch (pair.localAsset)
                        {
                            case RmpAsset localToServerAsset:
                                {
                                    var syncObject = await CreateSceneAsset(new RmpAsset(localToServerAsset), fromSceneAPI: localSceneAPI, toSceneAPI: remoteSceneAPI, progressCallback: progressCallback); // CREATE RmpAsset & Scene Entity on destination scene (LOCAL => SYNC SERVER)
                                    // Null means the local entity could not be loaded as a
                                    // SceneElement, so no modifications are exchanged for it.
                                    if (syncObject is not null)
                                    {
                                        await UpdateLocalModifiedPair(syncObject.team_id, syncObject.project_id, syncObject.scene_id, syncObject.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                                    }
                                    break;
                                }
                            case RmpAssetGroup assetGroup:
                                await CreateSceneAssetGroup(assetGroup, fromSceneAPI: localSceneAPI, toSceneAPI: remoteSceneAPI, progressCallback); // CREATE RmpAssetGroup on destination scene (LOCAL => SYNC SERVER)
                                break;
                            case RmpTexture localTexture:
                                {
                                    await CreateTextureAsset(new RmpTexture(localTexture), fromSceneAPI: localSceneAPI, toSceneAPI: remoteSceneAPI, progressCallback: progressCallback);
                                    // The local texture is stamped and saved only after the server
                                    // create returns, so a failed upload leaves it unstamped.
                                    localTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                                    await localSceneAPI.UpdateRmpTexture(localTexture);
                                    break;
                                }
                            default:
                                throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
                // The item exists only on the server, so it is created locally, with the remote
                // API supplying the data.
                case SyncPairStatus.NewOnline:
                    {
                        // Result of this:
                        // * CREATE asset.
                        switch (pair.onlineAsset)
                        {
                            case RmpAsset onlineAsset:
                                {
                                    var syncObject = await CreateSceneAsset(new RmpAsset(onlineAsset), fromSceneAPI: remoteSceneAPI, toSceneAPI: localSceneAPI, progressCallback: progressCallback); // CREATE RmpAsset & Scene Entity on destination scene (SYNC SERVER => LOCAL)
                                    if (syncObject is not null)
                                    {
                                        await UpdateLocalModifiedPair(syncObject.team_id, syncObject.project_id, syncObject.scene_id, syncObject.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                                    }
                                    break;
                                }
                            case RmpAssetGroup assetGroup:
                                await CreateSceneAssetGroup(assetGroup, fromSceneAPI: remoteSceneAPI, toSceneAPI: localSceneAPI, progressCallback); // CREATE RmpAssetGroup on destination scene (SYNC SERVER => LOCAL)
                                break;
                            case RmpTexture onlineTexture:
                                {
                                    // A texture is created locally only when the pair has no local
                                    // record.
                                    if (pair.localAsset == null)
                                    {
                                        await CreateTextureAsset(new RmpTexture(onlineTexture), fromSceneAPI: remoteSceneAPI, toSceneAPI: localSceneAPI, progressCallback: progressCallback);
                                    }
                                    else
                                    {
                                        var updatedAsset = new RmpTexture(onlineTexture);
                                        await remoteSceneAPI.LoadTextureData(updatedAsset.asset_id, updatedAsset.texture_id, updatedAsset.md5, updatedAsset.name);
                                    }
                                    break;
                                }
                            default:
                                throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
                case SyncPairStatus.ModifiedLocal:
                    {
                        // Result of this:
                        // * Update Scene Entity & RmpAsset on remote destination scene using local origin data (LOCAL => SYNC SERVER)
                        // * Update local asset's sync time stamp.
                        switch (pair.localAsset)
                        {
                            // The online record takes the local fields and is written to the
                            // server first; only after that succeeds is the local record stamped
                            // and saved and modifications exchanged.
                            case RmpAsset localAsset when pair.onlineAsset is RmpAsset onlineAsset:
                                {
                                    _ = onlineAsset.UpdateFrom(localAsset);
                                    await remoteSceneAPI.UpdateRmpAsset(onlineAsset, raiseSync: false);

                                    localAsset.localSyncTimestamp = TimestampHelper.GetUnixNow();
                                    await localSceneAPI.UpdateRmpAsset(localAsset, raiseSync: false);

                                    await UpdateLocalModifiedPair(localAsset.team_id, localAsset.project_id, localAsset.scene_id, localAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                                    break;
                                }
                            // Groups follow the same order, without a modification exchange.
                            case RmpAssetGroup localAssetGroup when pair.onlineAsset is RmpAssetGroup onlineAssetGroup:
                                {
                                    _ = onlineAssetGroup.UpdateFrom(localAssetGroup);
                                    await remoteSceneAPI.SceneSyncing_UpdateRmpAssetGroup(onlineAssetGroup);

                                    localAssetGroup.localSyncTimestamp = TimestampHelper.GetUnixNow();
                                    await localSceneAPI.SceneSyncing_UpdateRmpAssetGroup(localAssetGroup);
                                    break;
                                }
                            // No texture data is uploaded here: the local record takes the online
                            // last_modified and a fresh sync timestamp, and the difference is
                            // logged as a warning.
                            case RmpTexture localTexture when pair.onlineAsset is RmpTexture onlineTexture:
                                {
                                    _logger.Warning("Local modified texture local:{@localTexture} remote: {@remoteTexture}", localTexture, onlineTexture);

                                    localTexture.last_modified = onlineTexture.last_modified;
                                    localTexture.localSyncTimestamp = TimestampHelper.GetUnixNow();
                                    await localSceneAPI.UpdateRmpTexture(localTexture);
                                    break;
                                }
                            default:
                                throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
                case SyncPairStatus.ModifiedLocalDiff:
                    {
                        // Result of this:
                        // * Create RMP Modification
                        switch (pair.localAsset)
                        {
                            // Only the modification log differs, so the record is left as it is
                            // and just the modifications are exchanged.
                            case RmpAsset localAsset:
                                {
                                    await UpdateLocalModifiedPair(localAsset.team_id, localAsset.project_id, localAsset.scene_id, localAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                                    break;
                                }
                            default:
                                throw new InvalidOperationException($"Unhandled asset type ({pair.localAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
                case SyncPairStatus.ModifiedOnline:
                    {
                        // Result of this:
                        // * Update Scene Entity (name, transform, etc.) from RmpAsset on local destination scene using online data (SYNC SERVER => LOCAL)
                        switch (pair.localAsset)
                        {
                            // The local record takes the online fields and is saved before
                            // modifications are exchanged; the server record is not changed in
                            // this branch.
                            case RmpAsset localAsset when pair.onlineAsset is RmpAsset onlineAsset:
                                {
                                    _ = localAsset.UpdateFrom(onlineAsset);
                                    await localSceneAPI.UpdateRmpAsset(localAsset, raiseSync: false);

                                    await UpdateLocalModifiedPair(onlineAsset.team_id, onlineAsset.project_id, onlineAsset.scene_id, onlineAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                                    break;
                                }
                            case RmpAssetGroup localAssetGroup when pair.onlineAsset is RmpAssetGroup onlineAssetGroup:
                                {
                                    _ = localAssetGroup.UpdateFrom(onlineAssetGroup);

                                    await localSceneAPI.SceneSyncing_UpdateRmpAssetGroup(localAssetGroup);
                                    break;
                                }
                            default:
                                throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
                case SyncPairStatus.ModifiedOnlineDiff:
                    {
                        // Result of this:
                        // * Download remote modifications.
                        // * Apply them to the local scene.
                        switch (pair.onlineAsset)
                        {
                            // Same exchange as ModifiedLocalDiff, keyed by the online record's
                            // ids.
                            case RmpAsset onlineAsset:
                                {
                                    await UpdateLocalModifiedPair(onlineAsset.team_id, onlineAsset.project_id, onlineAsset.scene_id, onlineAsset.asset_id, localSceneData, remoteSceneData, localSceneAPI, remoteSceneAPI);
                                    break;
                                }
                            default:
                                throw new InvalidOperationException($"Unhandled asset type ({pair.onlineAsset?.GetType().Name ?? "NULL"}) for '{pair.status}'");
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Exchanges property modifications for one asset and replays the result onto the loaded
        /// scene. With no pending local modifications, it only downloads the server's changes
        /// relative to the asset's server_sync_ts; otherwise it sends the pending ones and takes
        /// back the server's answer. Both sets are recorded locally. If the server returned changes
        /// and the scene is open in the SceneManager, the newest change for each property path is
        /// applied to the scene's world.
        /// </summary>
        private async Task UpdateLocalModifiedPair(TeamId teamId, ProjectId projectId, SceneId sceneId,
            AssetId assetId, SceneData localSceneData, SceneData remoteSceneData, SceneAPI localSceneAPI,
            SceneAPI remoteSceneAPI)
        {
            var localRmpAsset = localSceneData.GetSceneAsset(assetId);

            // This is the asset's last server sync point; the server is asked for changes relative
            // to it.
            var serverSyncTimestamp = localRmpAsset.server_sync_ts;

            //Load pending local modifications
            var pendingLocalAssetModifications = await localSceneAPI.LoadPendingSceneAssetModifications(assetId);

            SceneAssetSyncedModifications onlineModifications;
            // A null change list and an empty one both count as nothing pending.
            if (pendingLocalAssetModifications.assetChanges == null || pendingLocalAssetModifications.assetChanges.Count == 0)
            {
                var assetModifications = await remoteSceneAPI.LoadSceneAssetModifications(assetId, serverSyncTimestamp);
                onlineModifications = new SceneAssetSyncedModifications(assetModifications.lastSyncTimestamp, assetModifications.assetChanges);
            }
            else
            {
                onlineModifications = await remoteSceneAPI.SyncSceneAssetModifications(assetId, pendingLocalAssetModifications.assetChanges, serverSyncTimestamp);
            }

            // The local sync point is the current time when nothing was pending, otherwise the
            // newest pending timestamp: pending changes at 100, 140 and 120 give 140.
            var localSyncTimestamp = pendingLocalAssetModifications.assetChanges == null || pendingLocalAssetModifications.assetChanges.Count == 0 ? SyncingHelper.GetUnixNow() : pendingLocalAssetModifications.assetChanges.Max(x => x.timestamp);

            // Recorded before the early returns below, so the exchange is stored even when there
            // is nothing to apply or the scene is not loaded.
            await localSceneAPI.AddSceneAssetModifications(localRmpAsset, localSyncTimestamp,
                onlineModifications.lastSyncTimestamp, pendingLocalAssetModifications, onlineModifications);

            if (onlineModifications.assetChanges.Count == 0)
            {
                return;
            }

            var localScene = _sceneManager.GetSceneFromId(sceneId);
            // A scene not open in the SceneManager has no world to update, so only the stored
            // modifications are kept.
            if (localScene == null)
            {
                return;
            }
            // Local changes newer than the earliest online change are merged with the online ones
            // and grouped by property path; the latest change on each path wins, and ties go to
            // the lower id. Example: online A@200 and B@250 with local A@260 keep local A@260 and
            // online B@250, while a local A@150 is dropped as older than 200.
            var firstTimeStamp = onlineModifications.assetChanges.Min(x => x.timestamp);
            var localLastModification = await localSceneAPI.LoadSceneAssetModifications(assetId, -1);
            var changesToApply = localLastModification.assetChanges.Where(x => x.timestamp > firstTimeStamp).ToList();
            var changesToUpdate = new List<SceneAssetModification>();
            changesToUpdate = changesToUpdate.Union(changesToApply).Union(onlineModifications.assetChanges)
                .GroupBy(x => x.propertyChange.path).Select(g => g.OrderByDescending(x => x.timestamp).ThenBy(x=> x.id).First())
                .ToList();
            if (changesToUpdate.Count == 0)
            {
                return;
            }
            // Every chosen change is applied, but the remote-applied event fires only for changes
            // whose id came from the server, so a winning local change is not reported as remote.
            for (var i = 0; i < changesToUpdate.Count; i++)
            {
                var modification = changesToUpdate[i];
                localScene.world.ApplyChange(modification.propertyChange);
                if (onlineModifications.assetChanges.Any(x => x.id == modification.id))
                {
                    localScene.RaiseRemoteChangesApplied(modification.propertyChange);
                }
            }
        }

        /// <summary>
        /// Throws NullReferenceException if SetDashboardSyncingInstance was never called.
        /// </summary>
        private void ResetSyncTimer(int syncDelayInMilliseconds)
        {
            _dashboardSyncing.ResetSyncTimer(syncDelayInMilliseconds);
        }

        /// <summary>
        /// Handler exceptions are logged at Error level and not rethrown, so the finally block in
        /// SyncSceneData cannot replace an exception already in flight.
        /// </summary>
        private void RaiseSyncingCompleted(SyncingSceneCompletedArgs syncingSceneCompletedArgs)
        {
            try
            {
                onSyncingCompleted?.Invoke(this, syncingSceneCompletedArgs);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to delegate onSyncingCompleted");
            }
        }

        /// <summary>
        /// Queues a sync for one scene and returns its job. When the selected team's entitlements
        /// disable syncing, nothing is queued and the static completed job is returned. Otherwise
        /// the request is enqueued and the dashboard timer is reset to 0 ms for syncNow or to the
        /// configured delay. The job completes, fails or is cancelled when ProcessSyncQueue handles
        /// it.
        /// </summary>
        public SyncQueuedJob RequestSync(SceneAPI sceneAPI, TeamId teamId, ProjectId projectId, SceneId sceneId, bool syncNow = false, bool stopOnRemoteChanges = true, IProgress<SyncProgressEventArgs> progress = null)
        {
            if (_commercialManager.GetSelectedTeamEntitlementsOrDefault().DisableSyncing)
            {
                return SyncQueuedJob.s_completedJob;
            }
            var syncSceneQueueData = new SyncSceneQueueData(sceneAPI, teamId, projectId, sceneId, triggerSceneSync: true, stopOnRemoteChanges, progress);
            _syncQueue.Enqueue(syncSceneQueueData);
            ResetSyncTimer(syncNow ? 0 : _syncDelayInMilliseconds);
            return syncSceneQueueData.Job;
        }

        /// <summary>
        /// True while requests are waiting; reading it does not change the queue.
        /// </summary>
        internal bool HasQueuedSyncs => !_syncQueue.IsEmpty;

        /// <summary>
        /// Runs the queued scene syncs, once per scene (with the last request's settings); called by
        /// the dashboard's sync timer. Offline, the requests are dropped (their jobs cancelled). A
        /// concurrency conflict syncs the scene again, up to MAX_TRIES_COUNT times.
        /// </summary>
        internal async Task ProcessSyncQueue()
        {
            // Takes a snapshot of everything queued so far; requests added during this run stay in
            // the queue for a later call.
            var queued = new List<SyncSceneQueueData>();
            while (_syncQueue.TryDequeue(out var syncData))
            {
                queued.Add(syncData);
            }

            if (queued.Count == 0)
                return;

            // Compared with false so that a null connectivity manager counts as online; when
            // offline, every drained job is cancelled and the requests are not queued again.
            if (_connectivityManager?.hasInternetConnectivity == false)
            {
                _logger.Debug("No internet connectivity skipping scene sync for now.");
                queued.ForEach(x => x.Job.SetCanceled());
                return;
            }

            // Several requests for the same scene become one sync: the last request supplies the
            // SceneAPI and stopOnRemoteChanges, every request's progress reporter receives the
            // events, and every job gets the same outcome.
            foreach (var scene in queued.GroupBy(x => (x.teamId, x.projectId, x.sceneId)))
            {
                var request = scene.Last();
                var progresses = scene.Select(x => x.Progress).Where(x => x != null).ToList();
                // Progress<T> posts each report through the synchronization context captured when
                // it is created, if there is one, before fanning it out.
                var progress = new Progress<SyncProgressEventArgs>(e => progresses.ForEach(x => x.Report(e)));
                var tries = MAX_TRIES_COUNT;
                var retry = false;
                do
                {
                    retry = false;
                    try
                    {
                        await SyncSceneData(scene.Key.teamId, scene.Key.projectId, scene.Key.sceneId, request.SceneAPI, request.StopOnRemoteChanges, progress);
                        foreach (var syncData in scene)
                        {
                            syncData.Job.SetResult();
                        }
                    }
                    catch (SQLiteOptimisticConcurrencyException exception)
                    {
                        // tries-- compares before decrementing, so the checks see 10 down to 1 and
                        // retry; at most 11 attempts run before the jobs receive the exception.
                        retry = tries-- > 0;
                        if (!retry)
                        {
                            foreach (var syncData in scene)
                            {
                                syncData.Job.SetException(exception);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any other failure ends this scene without a retry, and the remaining
                        // scenes still run.
                        foreach (var syncData in scene)
                        {
                            syncData.Job.SetException(exception);
                        }
                    }
                }
                while (retry);
            }
        }

        /// <summary>
        /// The sender is cast to SceneAPI; such requests use the configured delay and stop on
        /// remote changes.
        /// </summary>
        private void SceneAPI_onSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            RequestSync((SceneAPI)sender, e.team_id, e.project_id, e.scene_id, syncNow: false, stopOnRemoteChanges: true);
        }

        /// <summary>
        /// Opens each given scene's local persistence and collects its locally modified assets.
        /// These are grouped by team, project and scene into Pending SyncedScene entries whose
        /// items carry ModifiedLocal. A scene that fails to load is logged and skipped, and a scene
        /// with no modified assets produces no entry.
        /// </summary>
        internal async Task<List<SyncedScene>> GetLocalModifiedScenes(TeamId teamId, List<RmpScene> rmpScenes)
        {
            _logger.Debug("Scanning for local changes for team {team}", teamId);
            var modifiedAssets = new List<RmpSceneAssetBase>();
            foreach (var rmpScene in rmpScenes)
            {
                // Load the local scene
                try
                {
                    var localScene = await _localScenePersistenceFactory.Create(rmpScene.team_id, rmpScene.project_id, rmpScene.scene_id);
                    modifiedAssets.AddRange(await localScene.SceneSyncing_LoadLocalModifiedSceneAssets());
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Failed to load local modifications for Project/Scene: {ProjectId} / {SceneId}", rmpScene.project_id, rmpScene.scene_id);
                }
            }

            // Get the sceneId's
            var localScenesToSync = modifiedAssets.GroupBy(x => new { TeamId = x.team_id, ProjectId = x.project_id, SceneId = x.scene_id }).Select(grp => new SyncedScene(grp.Key.TeamId, grp.Key.ProjectId, grp.Key.SceneId, SyncItemStatus.Pending, grp.Select(asset => new SyncingSceneItem(asset, SyncItemStatus.Pending, SyncPairStatus.ModifiedLocal)))).ToList();
            _logger.Debug("Found {count} local scenes to sync for team {team}", localScenesToSync.Count, teamId);

            return localScenesToSync;
        }

        /// <summary>
        /// Syncs every scene that has local modifications, one after another, and reports overall
        /// progress through the callback. Each scene gets a fresh local SceneAPI from the factory
        /// and is synced without the local lock and without stopping on remote changes. Concurrency
        /// conflicts retry that scene; other failures mark it Failed and move on to the next.
        /// </summary>
        internal async Task SyncModifiedLocalScenes(TeamId teamId, List<RmpScene> rmpScenes, Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> localSceneAPIFactory, Action<float> reportSyncProgress)
        {
            scenes.Clear();
            scenes.AddRange(await GetLocalModifiedScenes(teamId, rmpScenes));
            // The instance-wide progress event receives only this 0; per-scene progress goes to a
            // no-op callback and the overall value goes to reportSyncProgress.
            onSyncingProgress?.Invoke(this, new SyncProgressEventArgs(0f));

            // Sync local scenes...
            if (scenes.Count > 0)
            {
                // Iterates over a copy because SyncSceneData removes finished scenes from the
                // scenes list unless KeepSceneAfterSync is set, and changing a list while a
                // foreach runs over it would throw.
                var syncedScenes = scenes.ToList();
                var syncProgress = 0f;
                // With 4 scenes, each finished scene adds 0.25, giving 0.25, 0.5, 0.75 and 1.0.
                var syncStep = 1f / scenes.Count;
                foreach (var modifiedScene in syncedScenes)
                {
                    _logger.Debug("Start syncing scene {SceneId}", modifiedScene.sceneId);
                    var tries = MAX_TRIES_COUNT;
                    var retry = false;
                    do
                    {
                        retry = false;
                        try
                        {
                            modifiedScene.SetSyncStatus(SyncItemStatus.InProgress);
                            var localSceneAPI = await localSceneAPIFactory(modifiedScene.teamId, modifiedScene.projectId, modifiedScene.sceneId);
                            var localSceneData = await localSceneAPI.LoadSceneData(teamId, modifiedScene.projectId, modifiedScene.sceneId);
                            await SyncSceneData(modifiedScene, localSceneData, localSceneAPI, progress => {}, false);
                        }
                        catch (SQLiteOptimisticConcurrencyException)
                        {
                            // we simply retry the sync task. It might get interleaved with another task which was about to modify the db. Normally this should be in the app queue, so a second attempt should never happen..
                            retry = tries-- > 0;
                        }
                        catch (Exception exception)
                        {
                            // SyncSceneData usually sets Failed with the exception already; this
                            // sets it only when the failure came earlier, such as in the factory
                            // or the load.
                            if (modifiedScene.Status != SyncItemStatus.Failed)
                            {
                                modifiedScene.SetSyncStatus(SyncItemStatus.Failed, exception);
                            }
                            _logger.Debug(exception, "Failed to sync scene {SceneId}", modifiedScene.sceneId);
                        }
                    } while (retry);
                    _logger.Debug("Done syncing scene {SceneId}", modifiedScene.sceneId);

                    // Progress advances after each scene, whatever its outcome.
                    syncProgress += syncStep;
                    reportSyncProgress.Invoke(syncProgress); // let local listener know
                }
            }

            // Sent in every case, so the listener sees 1 even with no scenes or when the float sum
            // falls short of exactly 1.
            reportSyncProgress.Invoke(1f); // let local listener know
            _logger.Debug("Done syncing local scenes for Team: {team}", teamId);
        }
    }
}
