namespace StudioRuntimes.Syncing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using JalvorixTeams;
    using StudioRuntimes.FileAPI.Scene.Persistence;

    /// <summary>
    /// The sync timer's callback: the debounce timer (armed by RequestSync here and in SceneSyncing)
    /// drains the queued dashboard requests, then the queued scene requests.
    /// </summary>
    public sealed partial class DashboardSyncing
    {
        private const int MAX_SYNC_TRIES_COUNT = 10;

        private static bool s_syncingInCallbackThread;

        /// <summary>
        /// One batch runs at a time: when a batch is still running, the timer is re-armed instead.
        /// Requests that arrive during a batch are handled by the same batch before it ends.
        /// </summary>
        private static async void SyncTimerCallback(object state)
        {
            if (state is not DashboardSyncing manager)
                return;

            lock (s_syncingLockObject)
            {
                if (s_syncingInCallbackThread)
                {
                    manager.ResetSyncTimer(manager._syncDelayInMilliseconds);
                    return;
                }

                s_syncingInCallbackThread = true;
            }

            try
            {
                do
                {
                    await manager.ProcessSyncQueue();
                    await manager.SceneSyncing.ProcessSyncQueue();
                }
                while (!manager._syncQueue.IsEmpty || manager.SceneSyncing.HasQueuedSyncs);
            }
            catch (Exception exception)
            {
                manager._logger.Error(exception, "An error has occurred while processing the sync queue.");
            }
            finally
            {
                lock (s_syncingLockObject)
                {
                    s_syncingInCallbackThread = false;
                }
            }
        }

        /// <summary>
        /// Syncs the dashboard once per team that has queued requests. Offline, the requests are
        /// dropped (their jobs cancelled). A concurrency conflict syncs the team again; an
        /// Unauthorized answer logs the user out.
        /// </summary>
        private async Task ProcessSyncQueue()
        {
            var queued = new List<SyncDashboardQueueData>();
            while (_syncQueue.TryDequeue(out var syncData))
            {
                queued.Add(syncData);
            }

            if (queued.Count == 0)
                return;

            if (_connectivityManager?.hasInternetConnectivity == false)
            {
                _logger.Debug("No internet connectivity skipping dashboard sync for now.");
                queued.ForEach(x => x.Job.SetCanceled());
                return;
            }

            foreach (var team in queued.GroupBy(x => x.teamId))
            {
                var tries = MAX_SYNC_TRIES_COUNT;
                var retry = false;
                do
                {
                    retry = false;
                    try
                    {
                        var dashboardAPI = team.Select(x => x.DashboardAPI).FirstOrDefault(x => x != null);
                        if (await SyncDashboard(team.Key, dashboardAPI))
                        {
                            RemoteChanged?.Invoke(this, new ChangesEventArgs(team.Key));
                        }

                        foreach (var sceneRequest in team.Where(x => x.TriggerSceneSync && x.sceneId != null))
                        {
                            var localSceneAPI = await _localSceneAPIFactory(sceneRequest.teamId, sceneRequest.projectId, sceneRequest.sceneId);
                            await SceneSyncing.SyncSceneData(sceneRequest.teamId, sceneRequest.projectId, sceneRequest.sceneId, localSceneAPI);
                        }

                        foreach (var syncData in team)
                        {
                            syncData.Job.SetResult();
                        }
                    }
                    catch (SQLiteOptimisticConcurrencyException exception)
                    {
                        // The local store changed while syncing: the team is synced again.
                        retry = tries-- > 0;
                        if (!retry)
                        {
                            SetJobsFailed(team, exception);
                        }
                    }
                    catch (ApiException exception) when (exception.Result == ApiException.ApiResult.Unauthorized)
                    {
                        SetJobsFailed(team, exception);
                        onUserLogout?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(exception, "Failed to sync the dashboard of team {TeamId}", team.Key);
                        SetJobsFailed(team, exception);
                    }
                }
                while (retry);
            }
        }

        private static void SetJobsFailed(IEnumerable<SyncDashboardQueueData> queued, Exception exception)
        {
            foreach (var syncData in queued)
            {
                syncData.Job.SetException(exception);
            }
        }
    }
}
