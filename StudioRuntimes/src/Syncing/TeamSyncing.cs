/*
 * Keeps team data and team presets in step between a local and a remote team API. SyncTeams and
 * SyncTeamData pull remote data into the local side when connectivity is reported, and raise
 * progress through onSyncingProgress and a caller callback. Preset syncing also runs in the
 * background. StartListenToDataChanges creates an idle one-shot timer and subscribes to local sync
 * requests. Each request is queued and pushes the timer back by the configured delay. When the
 * timer fires, the callback drains the queue and syncs presets once per distinct team.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Jalvorix.Configuration;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Managers;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{
    public class TeamSyncing : ProgressionAPI, ITeamSyncing, IDisposable
    {
        public event EventHandler onSyncingStarted;

        public event EventHandler<SyncProgressEventArgs> onSyncingProgress;

        public event EventHandler<SyncingTeamCompletedArgs> onSyncingCompleted;

        private readonly ILogger _logger;
        private readonly ITeamAPI _localTeamAPI;
        private readonly IInternetConnectivityManager _connectivityManager;
        private readonly ITeamAPI _remoteTeamAPI;
        
        /// <summary>
        /// Debounce delay before a queued sync runs: 5000 ms unless the constructor reads another
        /// value from settings.
        /// </summary>
        private readonly int _syncDelayInMilliseconds = 5000;
        
        private Timer _syncTimer;
        /// <summary>
        /// Filled by RequestSync from any caller and drained only in the timer callback.
        /// </summary>
        private readonly ConcurrentQueue<SyncSceneQueueData> _syncQueue = new();
        private CancellationTokenSource _syncCancellationTokenSource;

        public bool isSyncing { get; private set; }
        /// <summary>
        /// Static, so it guards the timer callback across all TeamSyncing instances rather than per
        /// instance.
        /// </summary>
        private static bool s_syncingInCallbackThread;

        public EventList<SyncingDashboardItem> syncingItems { get; }

        internal TeamSyncing(ILogger logger, ITeamAPI remoteTeamAPI, ITeamAPI localTeamAPI, IInternetConnectivityManager connectivityManager, ISettings settings = null)
        {
            _logger = logger.ForContext<TeamSyncing>();
            _localTeamAPI = localTeamAPI;
            _connectivityManager = connectivityManager;
            _remoteTeamAPI = remoteTeamAPI;
            
            // The settings key is the field's own name. With no settings object, the 5000 ms
            // default stays.
            _syncDelayInMilliseconds = settings?.GetValue("_syncDelayInMilliseconds", _syncDelayInMilliseconds) ?? _syncDelayInMilliseconds;
        }

        public void Dispose()
        {
        }

        internal void StartListenToDataChanges()
        {
            // A non-null token source means listening already started, so a repeat call neither
            // creates another timer nor subscribes a second time.
            if (_syncCancellationTokenSource != null) return;
            _syncCancellationTokenSource = new CancellationTokenSource();

            StartProcessSceneQueue(_syncCancellationTokenSource.Token);
            
            _localTeamAPI.onSyncRequested += OnSyncRequested;
        }
        
        internal void StopListenToDataChanges()
        {
            if (_syncCancellationTokenSource == null) return;

            _localTeamAPI.onSyncRequested -= OnSyncRequested;
            
            _syncCancellationTokenSource.Cancel();
            _syncCancellationTokenSource.Dispose();
            _syncCancellationTokenSource = null;
        }
        
        #region Team Data Sync
        
        public async Task SyncTeams(Action<float> onProgress = null)
        {
            // isSyncing is cleared and progress 1 is raised in finally, so both happen even when
            // loading fails.
            isSyncing = true;

            try
            {
                RaiseSyncProgress("Syncing teams", 0);
                onProgress?.Invoke(0);
                
                // Local teams load regardless of connectivity. The remote load and the merge of
                // its extra info into the local API only run when online.
                await _localTeamAPI.LoadTeams();
                
                if (_connectivityManager.hasInternetConnectivity)
                {
                    var new_remote_teams = await _remoteTeamAPI.LoadTeams();

                    var teamsExtraInfo = _remoteTeamAPI.GetTeamsExtraInfo();

                    await _localTeamAPI.UpdateTeams(new_remote_teams, teamsExtraInfo);
                }
                else
                {
                    _logger.Information("No internet connectivity - team data is not synced from servers.");
                }
            
            }
            catch (Exception e)
            {
                // Errors from loading or merging are logged and not rethrown.
                _logger.Error(e, "Failed to sync team data");
            }
            finally
            {
                isSyncing = false;
            
                RaiseSyncProgress("Syncing teams", 1);
                onProgress?.Invoke(1);
            }
        }

        public async Task SyncTeamData(UserId userId, TeamId teamId, IProgress<float> progress)
        {
            isSyncing = true;

            RaiseSyncProgress("Syncing team data", 0);
            // The caller's progress goes from 0.1 to 0.5 after the remote team is selected, then
            // to 1. onSyncingProgress only gets 0 and 1 from this method.
            progress?.Report(0.1f);
            
            try
            {
                await _localTeamAPI.SelectTeamForSync(teamId);

                // Offline, only the local team selection happens. Remote data and presets are
                // skipped.
                if (_connectivityManager.hasInternetConnectivity)
                {
                    _remoteTeamAPI.SetLoggedInUser(userId);
                    await _remoteTeamAPI.SelectTeam(teamId);
                
                    progress?.Report(0.5f);

                    await _localTeamAPI.UpdateTeamData(_remoteTeamAPI.teamData);
                    
                    await SyncPresets(teamId);
                }
            }
            catch (Exception e)
            {
                // Failures here, including any thrown by SyncPresets, are logged as warnings and
                // not rethrown.
                _logger.Warning(e, "Failed to sync team data for TeamId {TeamId}", teamId);
            }
            finally
            {
                isSyncing = false;
                
                RaiseSyncProgress("Syncing team data", 1);
                progress?.Report(1);
            }
        }

        #endregion
        
        /// <summary>
        /// Keys both preset lists by preset_id, so a duplicate id on either side makes ToDictionary
        /// throw. SyncingHelper turns the two dictionaries into pairs, which are synced one at a
        /// time in order.
        /// </summary>
        private async Task SyncPresets(TeamId teamId)
        {
            try
            {
                RaiseSyncProgress("Syncing team presets", 0);
                
                var localAssets = await _localTeamAPI.LoadPresets(teamId);
                var localPresets = localAssets.ToDictionary(x => x.preset_id);

                var onlineAssets = await _remoteTeamAPI.LoadPresets(teamId);
                var onlinePresets = onlineAssets.ToDictionary(x => x.preset_id);

                var syncingPairs = SyncingHelper.CheckSyncingStatus(localPresets, onlinePresets);

                float progress = 0;
                // Each pair advances progress by an equal share, so four pairs report 0.25, 0.5,
                // 0.75 and 1. With no pairs the loop is skipped and only the final 1 is raised.
                float progressStep = 1f / syncingPairs.Count;
                
                foreach (var pair in syncingPairs)
                {
                    await SyncPresetPair(teamId, pair, _localTeamAPI, _remoteTeamAPI);
                
                    progress += progressStep;
                    
                    RaiseSyncProgress("Syncing team presets", progress);
                }
            }
            finally
            {
                // Raised in finally so listeners reach 1 even when a pair throws. The exception
                // still propagates to the caller.
                RaiseSyncProgress("Syncing team presets", 1);
            }
        }
        
        /// <summary>
        /// Copies each changed preset to the opposite side. A create returns the stored preset,
        /// while an update reuses the pair's asset. The local entry is then stamped with that
        /// preset's last_modified.
        /// </summary>
        private async Task SyncPresetPair(TeamId teamId, SyncingPair<RmpPreset> pair, ITeamAPI localDashboardService, ITeamAPI remoteDashboardService)
        {
            RmpPreset preset = null;
            
            switch (pair.status)
            {
                case SyncPairStatus.NewLocal:
                    preset = await remoteDashboardService.CreateTeamPreset(teamId, pair.localAsset);
                    break;
                case SyncPairStatus.NewOnline:
                    preset = await localDashboardService.CreateTeamPreset(teamId, pair.onlineAsset);
                    break;
                // Deletions are sent as updates of the asset, the same way as modifications.
                case SyncPairStatus.DeletedLocal:
                case SyncPairStatus.ModifiedLocal:
                    await remoteDashboardService.UpdateTeamPreset(teamId, pair.localAsset);
                    preset = pair.localAsset;
                    break;
                case SyncPairStatus.DeletedOnline:
                case SyncPairStatus.ModifiedOnline:
                    await localDashboardService.UpdateTeamPreset(teamId, pair.onlineAsset);
                    preset = pair.onlineAsset;
                    break;
                // UpToDate pairs return before the timestamp write below.
                case SyncPairStatus.UpToDate:
                    return;
                // Diff and permanent-deletion statuses throw here, which stops the remaining pairs
                // in SyncPresets.
                default:
                    throw new InvalidOperationException();
            }

            // The preset is looked up again in the local team data by preset_id. Its
            // localSyncTimestamp is set from the synced preset and written back locally.
            var localDashboardAsset = localDashboardService.teamData.teamPresets.Find(x => x.preset_id == preset.preset_id);
            localDashboardAsset.localSyncTimestamp = preset.last_modified;
            
            await localDashboardService.UpdateTeamPreset(teamId, localDashboardAsset);
        }
        
        /// <summary>
        /// Only teamId from each queued entry is read by the timer callback. Before listening
        /// starts the timer is null, so the entry just waits in the queue.
        /// </summary>
        public void RequestSync(TeamId teamId, ProjectId projectId, SceneId sceneId, bool triggerSceneSync = false)
        {
            _syncQueue.Enqueue(new SyncSceneQueueData(null, teamId, projectId, sceneId, triggerSceneSync));
            
            // Each request pushes the single due time back by the full delay. With a 5000 ms
            // delay, requests arriving 1 s apart run once, 5 s after the last one.
            ResetSyncTimer(_syncDelayInMilliseconds);
        }
        
        private void OnSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            RequestSync(e.team_id, e.project_id, e.scene_id, e.TriggerSceneSync);
        }
        
        /// <summary>
        /// Listener exceptions are caught and logged so that a failing handler does not end the
        /// sync run.
        /// </summary>
        private void RaiseSyncProgress(string title, float progress)
        {
            try
            {
                onSyncingProgress?.Invoke(this, new SyncProgressEventArgs(title, progress));
            }
            catch (Exception e)
            {
                _logger.WithSourceInfo().Error(e, "Failed to delegate 'onSyncingProgress'");
            }
        }
        
        #region SYNC TIMER
        
        private void ResetSyncTimer(int syncDelayInMilliseconds)
        {
            _syncTimer?.Change(syncDelayInMilliseconds, Timeout.Infinite);
        }

        private void StartProcessSceneQueue(CancellationToken cancellationToken)
        {
            // Created with infinite due time and period, so it stays idle until ResetSyncTimer
            // schedules one firing.
            _syncTimer = new Timer(SyncTimerCallback, this, Timeout.Infinite, Timeout.Infinite);
        }
        
        private void RaiseSyncingStarted()
        {
            try
            {
                onSyncingStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                _logger.WithSourceInfo().Error(e, "Failed to delegate 'onSyncingStarted'");
            }
        }

        private void RaiseSyncingCompleted(SyncingTeamCompletedArgs args)
        {
            try
            {
                onSyncingCompleted?.Invoke(this, args);
            }
            catch (Exception e)
            {
                _logger.WithSourceInfo().Error(e, "Failed to delegate 'onSyncingCompleted'");
            }
        }

        private static async void SyncTimerCallback(object state)
        {
            // only launch one Thread
            if (state is not TeamSyncing manager)
                return;
            
            // A firing that arrives while a run is active re-arms the timer with the full delay
            // instead of starting a second run.
            if (s_syncingInCallbackThread)
            {
                manager.ResetSyncTimer(manager._syncDelayInMilliseconds);
                
                manager._logger.Debug("Team syncing in progress resetting timer.");
                
                return;
            }
            
            // The flag is cleared only after the loop ends.
            s_syncingInCallbackThread = true;

            // The loop repeats while the queue is non-empty after an iteration, so requests queued
            // during a sync are handled in the same run.
            do
            {
                Exception theException = null;
                try
                {
                    // Get all the queued scenes
                    var queuedScenes = new List<SyncSceneQueueData>();
                    // The queue is emptied into a local list first, so requests arriving during
                    // the sync stay queued for the next iteration.
                    while (!manager._syncQueue.IsEmpty)
                    {
                        if (manager._syncQueue.TryDequeue(out var queuedScene))
                        {
                            queuedScenes.Add(queuedScene);
                        }
                    }
                    
                    // A null connectivity manager counts as online. Offline, continue jumps to the
                    // loop condition and the drained entries are dropped. The finally block still
                    // raises onSyncingCompleted, even though onSyncingStarted was not raised.
                    if (manager._connectivityManager?.hasInternetConnectivity == false)
                    {
                        manager._logger.Debug("No internet connectivity skipping team presets sync for now.");
                        continue;
                    }
                    
                    manager.RaiseSyncingStarted();
                    
                    // Sync presets
                    var teams = queuedScenes.GroupBy(x => x.teamId);
                    foreach (var team in teams)
                    {
                        try
                        {
                            await manager.SyncPresets(team.Key);
                        }
                        catch (Exception e)
                        {
                            manager._logger.Error(e, "Failed to sync team presets for {TeamId}", team.Key);
                        }
                    }
                }
                catch (Exception e)
                {
                    theException = e;
                    manager._logger.Error(e, "An error has occurred while syncing team presets.");
                }
                finally
                {
                    // Raised once per iteration, carrying this iteration's exception or null.
                    manager.RaiseSyncingCompleted(new SyncingTeamCompletedArgs(theException));
                }
            }
            while (!manager._syncQueue.IsEmpty);

            s_syncingInCallbackThread = false;
        }
        
        #endregion
    }
}
