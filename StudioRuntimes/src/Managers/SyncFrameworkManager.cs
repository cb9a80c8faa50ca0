/*
 * Combines the team, dashboard and scene syncers into one sync status and one set of events. A
 * start event marks that syncer as running, starts its stopwatch, switches the status to Syncing
 * when online and increments a shared counter of running syncers. A completion for a syncer not
 * marked running is ignored. When the counter returns to zero the job's outcome is published:
 * Offline without connectivity, Error if any syncer failed, otherwise Online with the last-synced
 * time recorded. Connectivity changes overwrite the status directly, and a dashboard logout is
 * forwarded to the login API.
 */
using System;
using StudioRuntimes.Syncing;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using Entities.Abstractions.Generics;

namespace StudioRuntimes.Managers
{
    public class SyncFrameworkManager : ISyncFrameworkManager
    {
        /// <summary>
        /// Starts as Online only until the constructor sets it from current connectivity.
        /// </summary>
        public SyncStatus syncStatus { get; private set; } = SyncStatus.Online;

        private readonly Serilog.ILogger _logger;

        public event EventHandler<ConnectionStatusChangedEventArgs> onConnectionStateChanged;
        public event EventHandler<SyncProgressChangedEventArgs> onSyncProgressUpdated;
        public event EventHandler<SyncingCompletedArgs> onSyncingCompleted;

        public readonly IDashboardSyncing dashboardSyncing;
        private readonly ISceneSyncing _sceneSyncing;
        private readonly ITeamSyncing _teamSyncing;
        private readonly IInternetConnectivityManager _connectivityManager;

        private readonly ILoginAPI _loginApi;
        private readonly ITeamAPI _teamApi;

        /// <summary>
        /// Null until a job first ends Online; stored in local time.
        /// </summary>
        private DateTime? _lastSyncedDateTime;
        /// <summary>
        /// Per-syncer running flags reject a second start while that syncer is running and ignore
        /// completions with no matching start, which keeps _refCounter balanced.
        /// </summary>
        private bool _isTeamSyncing;
        private bool _isDashboardSyncing;
        private bool _isSceneSyncing;

        private readonly Stopwatch _teamSyncingStopwatch;
        private readonly Stopwatch _dashboardSyncingStopwatch;
        private readonly Stopwatch _sceneSyncingStopwatch;

        /// <summary>
        /// Number of syncers running in the current job; the job settles when a completion brings
        /// it back to zero.
        /// </summary>
        private int _refCounter = 0;

        /// <summary>
        /// Set when any syncer of the current job completes with an error; cleared when the job settles.
        /// </summary>
        private bool _jobHadError;

        public SyncFrameworkManager(Serilog.ILogger logger,
                                    ITeamSyncing teamSyncing,
                                    IDashboardSyncing dashboardSyncing,
                                    ISceneSyncing sceneSyncing,
                                    IInternetConnectivityManager connectivityManager,
                                    ILoginAPI loginApi,
                                    ITeamAPI teamApi)
        {

            _logger = logger.ForContext<SyncFrameworkManager>();
            this.dashboardSyncing = dashboardSyncing;

            this._sceneSyncing = sceneSyncing;
            this._teamSyncing = teamSyncing;
            this._connectivityManager = connectivityManager;

            this._loginApi = loginApi;
            this._teamApi = teamApi;

            _connectivityManager.onInternetConnectivityChanged += ConnectivityManager_OnInternetConnectivityChanged;

            _teamSyncing.onSyncingStarted += TeamSyncing_onSyncingStarted;
            this.dashboardSyncing.onSyncingStarted += DashboardSyncing_onSyncingStarted;
            _sceneSyncing.onSyncingStarted += SceneSyncing_onSyncingStarted;

            _teamSyncing.onSyncingProgress += OnSyncingProgress;
            this.dashboardSyncing.onSyncingProgress += OnSyncingProgress;
            _sceneSyncing.onSyncingProgress += OnSyncingProgress;

            _teamSyncing.onSyncingCompleted += TeamSyncing_onSyncingCompleted;
            this.dashboardSyncing.onSyncingCompleted += DashboardSyncing_onSyncingCompleted;
            _sceneSyncing.onSyncingCompleted += OnSceneSyncingCompleted;

            this.dashboardSyncing.onUserLogout += DashboardSyncing_onUserLogout;

            _teamSyncingStopwatch = new Stopwatch();
            _dashboardSyncingStopwatch = new Stopwatch();
            _sceneSyncingStopwatch = new Stopwatch();

            this.syncStatus = _connectivityManager.hasInternetConnectivity ? SyncStatus.Online : SyncStatus.Offline;
        }

        /// <summary>
        /// Forwards the dashboard's logout to the login API, which raises its own onUserLogout with
        /// its current user; a null login API is tolerated.
        /// </summary>
        private void DashboardSyncing_onUserLogout(object sender, EventArgs e)
        {
            this._loginApi?.RaiseOnUserLogout();
        }

        private void SceneSyncing_onSyncingStarted(object sender, SyncingSceneStartedArgs e)
        {
            // A duplicate start is logged and dropped without touching the counter, so one
            // completion still settles it.
            if (this._isSceneSyncing)
            {
                _logger.Warning("Scene syncing was started, but was found to be already running");
                return;
            }

            _isSceneSyncing = true;
            _sceneSyncingStopwatch.Start();
            OnSyncingStarted(sender, e);
            Interlocked.Increment(ref _refCounter);
        }

        private void DashboardSyncing_onSyncingStarted(object sender, EventArgs e)
        {
            if (this._isDashboardSyncing)
            {
                _logger.Warning("Dashboard syncing was started, but was found to be already running");
                return;
            }

            _isDashboardSyncing = true;
            _dashboardSyncingStopwatch.Start();
            OnSyncingStarted(sender, e);
            Interlocked.Increment(ref _refCounter);
        }

        private void TeamSyncing_onSyncingStarted(object sender, EventArgs e)
        {
            if (this._isTeamSyncing)
            {
                _logger.Warning("Team syncing was started, but was found to be already running");
                return;
            }
            this._isTeamSyncing = true;
            _teamSyncingStopwatch.Start();
            OnSyncingStarted(sender, e);
            Interlocked.Increment(ref _refCounter);
        }

        /// <summary>
        /// Issued-at from the login API plus the team's offline duration, converted to local time.
        /// Example: a token issued at 10:00 UTC with a 3000-second duration gives 10:50 UTC,
        /// expressed in the local zone.
        /// </summary>
        public DateTime GetTokenExpirationDate()
        {
            var issuedAt = this._loginApi.AuthIssuedAt;            
            issuedAt = issuedAt.Add(this._teamApi.GetOfflineDuration());            
            return issuedAt.ToLocalTime();
        }

        public DateTime? GetLastSyncedDate()
        {
            return this._lastSyncedDateTime;
        }

        public EventList<SyncingDashboardItem> GetDashboardSyncingItems()
        {
            return dashboardSyncing.syncingItems;
        }

        public EventList<SyncedScene> GetSceneSyncingData()
        {
            return _sceneSyncing.scenes;
        }

        //Progresses
        private void OnSyncingStarted(object sender, EventArgs e)
        {
            // While offline the status stays as it is and no event is raised, so a start without
            // connectivity is silent.
            if (_connectivityManager.hasInternetConnectivity)
            {
                syncStatus = SyncStatus.Syncing;
                onConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(syncStatus));
            }
        }

        private void OnSceneSyncingCompleted(object sender, SyncingSceneCompletedArgs e)
        {
            // Returning before the decrement keeps a stray completion from unbalancing the
            // counter.
            if (!_isSceneSyncing)
            {
                return;
            }

            _isSceneSyncing = false;
            _sceneSyncingStopwatch.Stop();

            // Success means the syncer's error is null; the elapsed time is read after stopping
            // the stopwatch.
            SyncingCompletedArgs args = new SyncingCompletedArgs(
                SyncerType.SCENE,
                _sceneSyncingStopwatch.ElapsedMilliseconds,
                e.error == null,
                e.error
            );
            OnSyncingCompleted(args);
        }

        private void DashboardSyncing_onSyncingCompleted(object sender, SyncingDashboardCompletedArgs e)
        {
            if (!this._isDashboardSyncing)
            {
                return;
            }
            _isDashboardSyncing = false;
            _dashboardSyncingStopwatch.Stop();
            var args = new SyncingCompletedArgs(SyncerType.DASHBOARD, _dashboardSyncingStopwatch.ElapsedMilliseconds, e.error == null, e.error);
            OnSyncingCompleted(args);
        }

        private void TeamSyncing_onSyncingCompleted(object sender, SyncingTeamCompletedArgs e)
        {
            if (!this._isTeamSyncing)
            {
                return;
            }

            _isTeamSyncing = false;
            _teamSyncingStopwatch.Stop();
            var syncingCompletedArgs = new SyncingCompletedArgs(
                SyncerType.TEAM,
                _teamSyncingStopwatch.ElapsedMilliseconds,
                e.error == null,
                e.error
             );
            OnSyncingCompleted(syncingCompletedArgs);
        }

        /// <summary>
        /// Example: a lone dashboard job that fails drops the counter from 1 to 0, sets the status
        /// to Error when online and publishes the failed args; the same job without an error sets
        /// Online and stamps _lastSyncedDateTime.
        /// </summary>
        private void OnSyncingCompleted(SyncingCompletedArgs syncingCompletedArgs)
        {
            //Only finalize process, when the last ref becomes 0
            Interlocked.Decrement(ref _refCounter);
            if (syncingCompletedArgs.error != null)
            {
                _jobHadError = true;
            }
            // With team and scene running, the first completion leaves the counter at 1 and
            // returns; only the second one publishes status.
            if (_refCounter > 0)
            {
                // Intermediate failures are published at once, but intermediate successes are
                // never published; only the last completion's args are.
                if (syncingCompletedArgs.error != null)
                {
                    NotifySyncingCompleted(syncingCompletedArgs);
                }
                return;
            }

            // An error from any syncer of the job decides Error; earlier failures are still
            // reported through their own completion args.
            bool jobHadError = _jobHadError;
            // Copied before clearing so the status below still sees this job's error while the
            // next job starts with a clean flag.
            _jobHadError = false;
            // Lost connectivity takes precedence over errors, so a job that failed while offline
            // reports Offline.
            syncStatus = !_connectivityManager.hasInternetConnectivity ? SyncStatus.Offline :
                !jobHadError ? SyncStatus.Online : SyncStatus.Error;
            if (syncStatus == SyncStatus.Online)
            {
                // Error and Offline outcomes leave the previous last-synced time in place.
                _lastSyncedDateTime = DateTime.Now;
            }


            onConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(syncStatus));
            NotifySyncingCompleted(syncingCompletedArgs);
        }

        private void NotifySyncingCompleted(SyncingCompletedArgs syncingCompletedArgs)
        {
            onSyncingCompleted?.Invoke(this, syncingCompletedArgs);
        }

        private void OnSyncingProgress(object sender, SyncProgressEventArgs e)
        {
            // Only the syncer's percent is passed through; the other three arguments are always 0,
            // 0 and 1, and nothing identifies which syncer reported.
            onSyncProgressUpdated?.Invoke(this, new SyncProgressChangedEventArgs(e.Percent, 0, 0, 1));
        }

        /// <summary>
        /// Overwrites the status even while syncers are running, so a reconnect mid-sync shows
        /// Online until the next settling completion recomputes it. A handler exception is logged
        /// and rethrown to whoever raised the connectivity event.
        /// </summary>
        private void ConnectivityManager_OnInternetConnectivityChanged(object sender, bool e)
        {
            this.syncStatus = e ? SyncStatus.Online : SyncStatus.Offline;

            try
            {
                onConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(syncStatus));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to propagate InternetConnectivityChanged");
                throw;
            }
        }
    }
}
