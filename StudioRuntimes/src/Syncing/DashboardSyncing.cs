/*
 * Keeps a local and a remote dashboard store of projects and scenes in step, and serves scene
 * thumbnails from both. A full sync through SyncTeam or SyncDashboard loads both dashboards and
 * pairs projects and then scenes by id through SyncingHelper.CheckSyncingStatus. Each change is
 * pushed to whichever side is behind, and localSyncTimestamp is then stamped on the local copy;
 * SyncTeam goes on to hand the local scenes to SceneSyncing. Each item's state is kept in
 * syncingItems and reported through onSyncingProgress, with onSyncingStarted and
 * onSyncingCompleted around each dashboard pass. RequestSync queues change notifications and
 * pushes back a one-shot timer that StartListenToDataChanges creates.
 */
namespace StudioRuntimes.Syncing
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Entities;
    using Entities.Abstractions.Generics;
    using Entities.Abstractions.Helper;
    using Entities.Exporters;
    using Entities.Helper;
    using BeldaRel;
    using JalvorixTeams;
    using JalvorixTeams.Async;
    using JalvorixTeams.models;
    using JalvorixTeams.models.assets;
    using JalvorixTeams.models.ValueObjects;
    using Serilog;
    using StudioRuntimes.FileAPI.Dashboard;
    using StudioRuntimes.FileAPI.Scene;
    using StudioRuntimes.FileAPI.Scene.Persistence;
    using StudioRuntimes.Managers;
    using StudioRuntimes.Syncing.Pair;

    public sealed partial class DashboardSyncing : IDashboardSyncing, ISceneAssetDownloader
    {
        private static readonly object s_syncingLockObject = new object();

        /// <summary>
        /// Logger scoped to this class in the constructor, so every entry carries DashboardSyncing
        /// as its source context.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Scene-level syncing partner; the constructor hands it a back-reference to this instance,
        /// so the two objects refer to each other.
        /// </summary>
        public SceneSyncing SceneSyncing { get; }

        /// <summary>
        /// Factories are invoked once per operation rather than cached, so each method works with
        /// whatever dashboard instance the factory returns at that moment.
        /// </summary>
        private readonly Func<IDashboardAPI> _remoteDashboardServiceFactory;
        private readonly Func<IDashboardAPI> _localDashboardServiceFactory;
        /// <summary>
        /// Opens a local scene store for a team, project and scene; this one is kept from the
        /// constructor, while SyncTeam uses the factory passed to it instead.
        /// </summary>
        private readonly Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> _localSceneAPIFactory;
        private readonly IInternetConnectivityManager _connectivityManager;
        private readonly ICommercialManager _commercialManager;
        /// <summary>
        /// One-shot debounce timer; it stays null until StartListenToDataChanges runs, and
        /// ResetSyncTimer does nothing while it is null.
        /// </summary>
        private Timer _syncTimer;
        /// <summary>
        /// Non-null exactly while this instance is subscribed to a local dashboard service's
        /// onSyncRequested; it doubles as the "already listening" flag.
        /// </summary>
        private CancellationTokenSource _syncCancellationTokenSource;

        public event EventHandler<ChangesEventArgs> RemoteChanged;
        public event EventHandler onUserLogout;
        public event EventHandler onSyncingStarted;
        public event EventHandler<SyncProgressEventArgs> onSyncingProgress;
        public event EventHandler<SyncingDashboardCompletedArgs> onSyncingCompleted;
        
        /// <summary>
        /// Per-project and per-scene rows that show sync state; project rows have a null Scene.
        /// Rows are added as pending, marked in progress and then completed or failed, and
        /// completed rows are removed unless the KeepSceneAfterSync feature flag is set.
        /// </summary>
        public EventList<SyncingDashboardItem> syncingItems { get; } = new();       

        /// <summary>
        /// Filled by RequestSync with one entry per change request; entries are added here, and the
        /// timer is pushed back each time.
        /// </summary>
        private readonly ConcurrentQueue<SyncDashboardQueueData> _syncQueue = new();
        /// <summary>
        /// Debounce delay for queued sync requests; the constructor may replace it from settings.
        /// </summary>
        private readonly int _syncDelayInMilliseconds = 5000; // 5 seconds

        /// <summary>
        /// In-flight thumbnail downloads keyed by scene id, so concurrent requests for the same
        /// scene share one task instead of each starting a download.
        /// </summary>
        private readonly ConcurrentDictionary<SceneId, Task<byte[]>> _currentSceneThumbnailDownloadingTasks = new();

        /// <summary>
        /// Stores the collaborators and applies the optional settings override; with no settings
        /// object the delay stays at 5000 ms.
        /// </summary>
        public DashboardSyncing(
            ILogger logger,
            SceneSyncing sceneSyncing,
            Func<IDashboardAPI> remoteDashboardServiceFactory,
            Func<IDashboardAPI> localDashboardServiceFactory,
            Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> localSceneAPIFactory,
            IInternetConnectivityManager connectivityManager,
            ICommercialManager commercialManager,
            Jalvorix.Configuration.ISettings settings = null)
        {
            _logger = logger.ForContext<DashboardSyncing>();
            SceneSyncing = sceneSyncing;
            _remoteDashboardServiceFactory = remoteDashboardServiceFactory;
            _localDashboardServiceFactory = localDashboardServiceFactory;
            _localSceneAPIFactory = localSceneAPIFactory;
            _connectivityManager = connectivityManager;
            _commercialManager = commercialManager;

            // The settings key is the field name itself, "_syncDelayInMilliseconds", because
            // nameof yields the identifier; a missing key falls back to the current 5000 default.
            _syncDelayInMilliseconds = settings?.GetValue(nameof(_syncDelayInMilliseconds), _syncDelayInMilliseconds) ?? _syncDelayInMilliseconds;
            // Registers this instance with SceneSyncing only after every field is assigned, so any
            // call back into this object sees a fully built instance.
            SceneSyncing.SetDashboardSyncingInstance(this);
        }

        /// <summary>
        /// Returns the scene's thumbnail bytes from the local store, or null when nothing could be
        /// read, and may later deliver a fresher remote copy through onLoadRemoteSuccess. Callers
        /// that arrive while a download for the same scene is running await that same task. Only
        /// the callback of the call that started the task is used; callbacks from later callers
        /// sharing it are never invoked.
        /// </summary>
        public async Task<byte[]> GetThumbnailForScene(RmpScene scene, Action<byte[]> onLoadRemoteSuccess)
        {
            _logger.Verbose(
                "GetThumbnailForScene for {TeamId}, {ProjectId} and {SceneId} with {LastModified}",
                scene.team_id, scene.project_id, scene.scene_id,
                scene.thumbnail_last_modified);

            // GetOrAdd on ConcurrentDictionary may run the factory more than once under a race,
            // but only one task is stored and handed back to every caller.
            var task = _currentSceneThumbnailDownloadingTasks.GetOrAdd(scene.scene_id,
                _ => { return DownloadThumbnailAndDecodeIntoJpgEx(scene, onLoadRemoteSuccess); });

            byte[] result = null;

            try
            {
                result = await task;

                _logger.Verbose(
                    "Done task for {TeamId}, {ProjectId} and {SceneId} with {LastModified} with result {ArrayLength}",
                    scene.team_id, scene.project_id, scene.scene_id,
                    scene.thumbnail_last_modified, result?.Length);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to download thumbnail for scene {SceneId}", scene.scene_id);
                throw;
            }

            finally
            {
                // The entry is removed as soon as any awaiter finishes, whether it succeeded or
                // failed, so the next request starts a fresh download rather than reusing stale
                // bytes.
                _currentSceneThumbnailDownloadingTasks.TryRemove(scene.scene_id, out _);
            }

            return result;
        }

        /// <summary>
        /// Always writes to the local store first, and a local failure propagates to the caller.
        /// The remote upload is attempted only when the team's entitlements allow syncing and
        /// connectivity is reported. The remote result is returned when that upload succeeds; a
        /// remote failure is logged at Information level and the local result is returned instead,
        /// so offline use keeps working.
        /// </summary>
        public async Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(SceneId sceneId, ProjectId projectId, TeamId teamId, byte[] buffer)
        {
            var localResult =
                await _localDashboardServiceFactory.Invoke().UploadSceneThumbnailAsync(teamId, projectId, sceneId, buffer);

            var entitlements = _commercialManager.GetSelectedTeamEntitlementsOrDefault();
            if (entitlements.DisableSyncing)
                return localResult;

            if (!_connectivityManager.hasInternetConnectivity)
                return localResult;

            try
            {
                var remoteResult = await _remoteDashboardServiceFactory.Invoke().UploadSceneThumbnailAsync(teamId, projectId, sceneId,
                    buffer);
                return remoteResult;
            }
            catch (Exception e)
            {
                _logger.Information(e, "Failed to upload scene thumbnail");

                return localResult;
            }
        }

        /// <summary>
        /// Reads the thumbnail from the local store and returns it at once, base64-decoded. When a
        /// callback is given, syncing is allowed and the connection is up, it also starts a remote
        /// download that is not awaited. On remote success that download decodes the data, caches
        /// it locally and passes it to the callback, which therefore runs later on a continuation
        /// thread. Any exception in the local path is logged and turns into a null result.
        /// </summary>
        private async Task<byte[]> DownloadThumbnailAndDecodeIntoJpgEx(RmpScene scene, Action<byte[]> onLoadRemoteSuccess)
        {
            try
            { 
                var (success, data) = (false, null as byte[]);

                var localDashboardApi = _localDashboardServiceFactory.Invoke();

                (success, data) = await TryDownloadThumbnail(localDashboardApi, scene.team_id, scene.project_id, scene.scene_id, remote: false);

                // A null callback means the caller wants only the local copy, so no remote request
                // is made at all.
                if (onLoadRemoteSuccess != null)
                {
                    var entitlements = _commercialManager.GetSelectedTeamEntitlementsOrDefault();
                    if (!entitlements.DisableSyncing)
                    {
                        if (_connectivityManager.hasInternetConnectivity)
                        {
                            var remoteDashboardApi = _remoteDashboardServiceFactory.Invoke();
                            // The ContinueWith result is not awaited, so this method returns the
                            // local bytes before the remote fetch finishes; failures inside the
                            // continuation are only logged.
                            TryDownloadThumbnail(remoteDashboardApi,
                                    scene.team_id, scene.project_id, scene.scene_id, remote: true)
                                .ContinueWith(async task =>
                                {
                                    try
                                    {
                                        (var successd, var datad) = await task;

                                        if (successd)
                                        {
                                            // Stored thumbnails are base64 payloads; the decoded
                                            // bytes are what gets re-uploaded locally and handed
                                            // to the callback.
                                            var dataParsed = WebUtilities.DecodeBase64ByteArrayToByteArray(datad);

                                            await localDashboardApi.UploadSceneThumbnailAsync(scene.team_id, scene.project_id, scene.scene_id, dataParsed);

                                            onLoadRemoteSuccess(dataParsed);
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        _logger.Error(exception, "Failed to download thumbnail.");
                                    }
                                });
                        }
                    }
                }

                // A failed local read yields null rather than an empty array; a successful read is
                // decoded from base64 before return.
                return !success ? null : WebUtilities.DecodeBase64ByteArrayToByteArray(data);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to download thumbnail.");
            }

            return null;
        }

        /// <summary>
        /// Remote-first variant of the thumbnail download. It fetches from the remote store when
        /// syncing is allowed and the connection is up, and on success caches the decoded bytes
        /// locally. It falls back to the local store when the remote step is skipped or fails.
        /// Errors are logged and yield null.
        /// </summary>
        private async Task<byte[]> DownloadThumbnailAndDecodeIntoJpg(RmpScene scene)
        {
            try
            {
                var result = (false, null as byte[]);
                
                var entitlements = _commercialManager.GetSelectedTeamEntitlementsOrDefault();
                if (!entitlements.DisableSyncing)
                {
                    if (_connectivityManager.hasInternetConnectivity)
                    {
                        var remoteDashboard = _remoteDashboardServiceFactory.Invoke();
                        result = await TryDownloadThumbnail(remoteDashboard,
                            scene.team_id, scene.project_id, scene.scene_id, remote: true);
                    }
                }

                var localDashboard = _localDashboardServiceFactory.Invoke();
                if (result.Item1)
                {
                    // The downloaded bytes are UTF-8 base64 text, so they are converted to a
                    // string and then decoded before the raw image is stored locally.
                    await localDashboard.UploadSceneThumbnailAsync(scene.team_id, scene.project_id, scene.scene_id,
                        Convert.FromBase64String(Encoding.UTF8.GetString(result.Item2)));
                }
                else
                {
                    result = await TryDownloadThumbnail(localDashboard,
                        scene.team_id, scene.project_id, scene.scene_id, remote: false);
                }

                return !result.Item1 ? null : WebUtilities.DecodeBase64ByteArrayToByteArray(result.Item2);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to download thumbnail.");
            }

            return null;
        }

        /// <summary>
        /// Resolves the scene's thumbnail URL through the given dashboard and downloads it with a
        /// token supplied by CancellationTokenSourceProvidersManager. Success means only that the
        /// downloaded data is non-null. Any exception, including one from the URL lookup, is logged
        /// as a warning and reported as (false, null) instead of being thrown.
        /// </summary>
        private async Task<(bool, byte[])> TryDownloadThumbnail(IDashboardAPI dashboard, TeamId teamId, ProjectId projectId, SceneId sceneId, bool remote = true)
        {
            try
            {
                var thumbnailUrl = await dashboard.GetThumbnailURLForScene(teamId, projectId, sceneId);

                var data =
                    await CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(tokenSource =>
                    {
                        return dashboard.DownloadFileFromUrlAsync(teamId, thumbnailUrl, tokenSource.Token);
                    });

                return (data != null, data);
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to download thumbnail from remote.");
            }

            return (false, null);
        }

        /// <summary>
        /// Begins reacting to sync requests raised by the given local dashboard service. A second
        /// call while already listening returns without subscribing again, so handlers are never
        /// attached twice.
        /// </summary>
        internal void StartListenToDataChanges(IDashboardAPI studioLocalDashboardService)
        {
            if (_syncCancellationTokenSource != null)
                return;

            _syncCancellationTokenSource = new CancellationTokenSource();

            // The timer is created before the handler is attached, so a request raised right after
            // subscription always finds a timer to reset.
            StartProcessSceneQueue(_syncCancellationTokenSource.Token);
            studioLocalDashboardService.onSyncRequested += OnSyncRequested;
        }

        /// <summary>
        /// Undoes StartListenToDataChanges. The same service instance must be passed, because
        /// removing an event handler only affects the object it was attached to. Nulling the source
        /// afterwards lets a later StartListenToDataChanges subscribe again.
        /// </summary>
        internal void StopListenToDataChanges(IDashboardAPI studioLocalDashboardService)
        {
            if (_syncCancellationTokenSource == null)
                return;

            studioLocalDashboardService.onSyncRequested -= OnSyncRequested;

            _syncCancellationTokenSource.Cancel();
            _syncCancellationTokenSource.Dispose();
            _syncCancellationTokenSource = null;
        }

        /// <summary>
        /// Rebuilds syncingItems from the local dashboard alone, before any remote data is loaded.
        /// It adds one pending row for each local project whose status differs, then one for each
        /// changed scene of every local project. Clearing first drops rows left over from earlier
        /// passes, and the Any checks keep each project or scene to a single row.
        /// </summary>
        private void PopulateLocalSyncItems(IDashboardAPI localDashboardService)
        {
            syncingItems.Clear();

            foreach (var pair in SyncingHelper.CheckSyncingStatus(localDashboardService.dashboardData.projects))
            {
                var localProject = (RmpProject)pair.GetAsset();

                if (!syncingItems.Any(x => x.Project.project_id == localProject.project_id))
                {
                    syncingItems.Add(new SyncingDashboardItem(localProject, null, SyncItemStatus.Pending,
                        pair.status));
                }
            }

            // Scenes are read through projectScenes keyed by each local project's id, so every
            // local project needs an entry in that map.
            foreach (var project in localDashboardService.dashboardData.projects)
            {
                foreach (var pair in SyncingHelper.CheckSyncingStatus(
                             localDashboardService.dashboardData.projectScenes[project.project_id]))
                {
                    var localScene = (RmpScene)pair.GetAsset();

                    if (!syncingItems.Any(x =>
                            x.Project.project_id == localScene.project_id &&
                            x.Scene?.scene_id == localScene.scene_id))
                    {
                        syncingItems.Add(new SyncingDashboardItem(project, localScene, SyncItemStatus.Pending,
                            pair.status));
                    }
                }
            }
        }

        /// <summary>
        /// Full team sync, with progress split in halves: the dashboard pass maps to 0–0.5, and the
        /// local scene pass maps to 0.5–1. For example, a dashboard report of 0.6 becomes 0.3, and
        /// a scene report of 0.4 becomes 0.7. refreshLocalDashboard runs only when the dashboard
        /// pass saw remote changes. Every exception, including those SyncDashboardImpl rethrows, is
        /// logged here and not propagated. The final report of 1 is always sent unless syncing is
        /// disabled, in which case nothing is reported.
        /// </summary>
        public async Task SyncTeam(TeamId teamId, SceneSyncing sceneSyncing, Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> localSceneAPIFactory, Func<TeamId, Task> refreshLocalDashboard, IProgress<float> progress)
        {
            // We need to make sure that the entitlements are loaded, which should be happening on app start.
            var entitlements = _commercialManager.GetSelectedTeamEntitlementsOrDefault();
            if (entitlements.DisableSyncing)
                return;

            var sw = new Stopwatch();
            sw.Start();

            progress?.Report(0f);

            try
            {
                _logger.Information("Start syncing for team {team}", teamId);

                onSyncingProgress?.Invoke(this, new SyncProgressEventArgs("Syncing Team", 0f));

                var localDashboardService = _localDashboardServiceFactory.Invoke();

                // Local data is loaded before the remote service is created; SyncDashboardImpl
                // reads this local data right away when it builds the pending rows.
                await localDashboardService.LoadData(teamId);

                var remoteDashboardService = _remoteDashboardServiceFactory.Invoke();

                if (await SyncDashboardImpl(teamId, localDashboardService, remoteDashboardService,
                        e =>
                        {
                            progress?.Report(0.5f * e.Percent);
                            onSyncingProgress?.Invoke(this,
                                new SyncProgressEventArgs("Syncing Team Dashboard", 0.5f * e.Percent));
                        }))
                {
                    if (refreshLocalDashboard != null)
                    {
                        await refreshLocalDashboard(teamId);
                    }
                }

                progress?.Report(0.5f);

                // Scene syncing runs even when the dashboard pass reported no remote changes.
                await SyncModifiedLocalScenes(localDashboardService, teamId, sceneSyncing, localSceneAPIFactory,
                    f =>
                    {
                        progress?.Report(0.5f + 0.5f * f);
                        onSyncingProgress?.Invoke(this, new SyncProgressEventArgs("Syncing Team Scenes", 0.5f + 0.5f * f));
                    });
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to sync for team {team}", teamId);
            }

            progress?.Report(1f);
            onSyncingProgress?.Invoke(this, new SyncProgressEventArgs("Syncing Team", 1f));

            sw.Stop();

            _logger.Information("Syncing done for team: {team} in {elapsedTime}ms", teamId, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Dashboard-only sync used without a SyncTeam wrapper. A caller-supplied local service is
        /// used as already loaded; otherwise a new one is created and loaded for the team. Progress
        /// is forwarded unscaled, with "Syncing Dashboard" used when a report has no title. Returns
        /// whether any remote-side change was applied.
        /// </summary>
        internal async Task<bool> SyncDashboard(TeamId teamId, IDashboardAPI localDashboardService = null)
        {
            if (localDashboardService == null)
            {
                localDashboardService = _localDashboardServiceFactory.Invoke();
                await localDashboardService.LoadData(teamId);
            }

            var remoteDashboardService = _remoteDashboardServiceFactory.Invoke();

            return await SyncDashboardImpl(teamId, localDashboardService, remoteDashboardService,
                e =>
                {
                    onSyncingProgress?.Invoke(this,
                        new SyncProgressEventArgs(e.Title ?? "Syncing Dashboard", e.Percent));
                });
        }

        /// <summary>
        /// Runs one dashboard pass in a fixed order: started event, local pending rows, remote
        /// load, projects, then scenes. Projects come first because SyncProjectScenes looks up each
        /// scene's project in the local project list and throws when it is missing. Project
        /// progress maps to 0–0.5 and scene progress to 0.5–1. Optimistic-concurrency and
        /// unauthorized API errors are rethrown; any other error is swallowed and handed to the
        /// completion event.
        /// </summary>
        private async Task<bool> SyncDashboardImpl(TeamId teamId, IDashboardAPI localDashboardService,
            IDashboardAPI remoteDashboardService,
            Action<SyncProgressEventArgs> reportProgress)
        {
            var hasRemoteChanges = false;

            Exception theException = null;

            try
            {
                RaiseSyncingStarted(EventArgs.Empty);

                reportProgress(new SyncProgressEventArgs(0f));

                _logger.Information("Start dashboard syncing for team {team}", teamId);

                PopulateLocalSyncItems(localDashboardService);

                await remoteDashboardService.LoadData(teamId);

                // |= keeps the flag set once any project pair is an online change, even if the
                // scene pass finds none.
                hasRemoteChanges |= await SyncProjects(teamId, localDashboardService, remoteDashboardService, e =>
                {
                    reportProgress(new SyncProgressEventArgs(e.Title, 0.5f * e.Percent));
                });

                hasRemoteChanges |= await SyncProjectScenes(teamId, localDashboardService, remoteDashboardService,
                    e => { reportProgress(new SyncProgressEventArgs(e.Title, 0.5f + 0.5f * e.Percent)); });
            }
            catch (SQLiteOptimisticConcurrencyException)
            {
                throw;
            }
            catch (ApiException e) when (e.Result == ApiException.ApiResult.Unauthorized)
            {
                _logger.Error(e, "An error has occurred while syncing for team {team}", teamId);
                throw;
            }
            catch (Exception exception)
            {
                theException = exception;

                _logger.Error(exception, "An error has occurred while syncing for team {team}", teamId);
            }
            finally
            {
                // The finally block runs on success and on failure alike, so listeners always see
                // 100% progress and a completion event. For the two rethrown kinds of exception,
                // theException is still null in the completion args.
                reportProgress(new SyncProgressEventArgs(1f));

                RaiseSyncingCompleted(new SyncingDashboardCompletedArgs(theException));

                _logger.Information("Dashboard syncing done for team {team}", teamId);
            }

            return hasRemoteChanges;
        }

        /// <summary>
        /// Flattens every project's scene list into one list and lets SceneSyncing sync the locally
        /// modified ones, forwarding its 0–1 progress unchanged.
        /// </summary>
        private async Task SyncModifiedLocalScenes(IDashboardAPI localDashboardService, TeamId teamId, SceneSyncing sceneSyncing, Func<TeamId, ProjectId, SceneId, Task<SceneAPI>> localSceneAPIFactory, Action<float> reportSyncProgress)
        {
            var scenes = localDashboardService.dashboardData.projectScenes.Values.SelectMany(x => x).ToList();
            await sceneSyncing.SyncModifiedLocalScenes(teamId, scenes, localSceneAPIFactory, reportSyncProgress);
        }

        /// <summary>
        /// Applies one project pair in the direction its status names: new or changed local data
        /// goes to the remote store, and new or changed online data goes to the local store.
        /// Afterwards the local copy's localSyncTimestamp is set to the result's last_modified.
        /// Returns false when a create call yields null, and true for UpToDate and permanent
        /// deletion, which skip the timestamp step. Invalid or unknown statuses throw.
        /// </summary>
        private async Task<bool> SyncProjectPair(TeamId teamId, SyncingPair<RmpAssetBase> pair,
            IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService)
        {
            RmpProject onlineProject = null;
            RmpProject localProject = null;

            switch (pair.status)
            {
                case SyncPairStatus.NewLocal:
                
                    onlineProject = await remoteDashboardService.CreateProject(teamId, pair.localAsset as RmpProject);
                    break;

                case SyncPairStatus.NewOnline:
                    
                    // For NewOnline the variable actually holds the locally created copy; the
                    // timestamp lookup below relies on it keeping the online project's ID.
                    onlineProject = await localDashboardService.CreateProject(teamId, pair.onlineAsset as RmpProject);
                    break;

                case SyncPairStatus.DeletedLocal:
                case SyncPairStatus.ModifiedLocal:
                    
                    // Deleted and modified statuses share one path, so a deletion propagates as an
                    // update of the asset, not a removal.
                    onlineProject = pair.localAsset as RmpProject;
                    await remoteDashboardService.UpdateProject(teamId, onlineProject);
                    break;

                case SyncPairStatus.DeletedOnline:
                case SyncPairStatus.ModifiedOnline:
                    
                    onlineProject = pair.onlineAsset as RmpProject;
                    await localDashboardService.UpdateProject(teamId, onlineProject);
                    break;
                    
                case SyncPairStatus.UpToDate:
                    return true;
                
                case SyncPairStatus.PermanentlyDeletedOnline:
                    localProject = (RmpProject)pair.localAsset;

                    await localDashboardService.PermanentlyDeleteProject(localProject);

                    // No need to update in db since it should all be gone anyway
                    return true;

                case SyncPairStatus.Invalid:
                default:
                    throw new InvalidOperationException();
            }

            if (onlineProject == null)
                return false;
                
            // Set the local project's localSyncTimestamp.
            var newLocalProject =
                localDashboardService.dashboardData.projects.Find(x => x.ID == onlineProject.ID);

            newLocalProject.localSyncTimestamp = onlineProject.last_modified;

            await localDashboardService.UpdateProject(teamId, newLocalProject);

            return true;
        }
        
        /// <summary>
        /// Pairs local and remote projects by id and adds a pending row for each changed one. It
        /// then walks every project row in syncingItems, including rows left from
        /// PopulateLocalSyncItems, and either syncs the row's pair or, when no pair exists, marks
        /// the local project as in sync. Each row advances progress by 1/count; with four rows that
        /// is 0.25 each. Returns whether any pair was an online change.
        /// </summary>
        private async Task<bool> SyncProjects(TeamId teamId, IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService, Action<SyncProgressEventArgs> reportSyncProgress)
        {
            var hasRemoteChanges = false;
            
            // ToDictionary throws if two projects on the same side share a project_id.
            var localProjects = localDashboardService.dashboardData.projects.ToDictionary(x => x.project_id.Value);
            var remoteProjects = remoteDashboardService.dashboardData.projects.ToDictionary(x => x.project_id.Value);
            var syncingPairs = SyncingHelper.CheckSyncingStatus(localProjects, remoteProjects);
            var progress = 0f;
            reportSyncProgress(new SyncProgressEventArgs("Syncing Projects", progress));

            foreach (var pair in syncingPairs)
            {
                var project = (RmpProject)pair.GetAsset();

                if (!syncingItems.Any(x => x.Project.project_id == project.project_id))
                {
                    syncingItems.Add(new SyncingDashboardItem(project, null, SyncItemStatus.Pending, pair.status));
                }
            }

            // Snapshotted with ToArray so rows can be removed from syncingItems inside the loop.
            var projects = syncingItems.Where(x => x.Project != null && x.Scene == null).ToArray();

            // With no project rows this is infinity, but the loop body then never runs, so the
            // value is never used.
            var projectStep = 1f / projects.Length;
            for (int i = 0; i < projects.Length; i++)
            {
                var syncingItem = projects[i];
                
                syncingItem.SetStatus(SyncItemStatus.InProgress);
                
                // A row belonging to another team is marked failed and left untouched in the
                // stores, since syncing it would write across teams.
                if (syncingItem.Project.team_id != teamId)
                {
                    _logger.Fatal(
                        "Team mismatch. Project team for {ProjectId} is {projectTeamId}, active team is {TeamId}",
                        syncingItem.Project.project_id, syncingItem.Project.team_id,
                        teamId);
                    syncingItem.SetStatus(SyncItemStatus.Failed);
                }
                else
                {
                    try
                    {
                        var status = SyncItemStatus.Completed;
                        // Pairs are matched to rows by asset ID against project_id.Value; -1 means
                        // the project has no pending difference.
                        var globalPairIndex = syncingPairs.FindIndex(x => x.GetAsset().ID == syncingItem.Project.project_id.Value);
                        if (globalPairIndex != -1)
                        {
                            // Found a match in the global status table, something has changed in this project.
                            var pair = syncingPairs[globalPairIndex];
                            
                            _logger.Verbose("Syncing project {ProjectId} with name {ProjectName} and pair status {PairStatus} in team {TeamId}", syncingItem.Project.project_id,
                                syncingItem.Project.name, pair.status, syncingItem.Project.team_id);
                            
                            var synced = await SyncProjectPair(teamId, pair, localDashboardService, remoteDashboardService);
                            
                            status = synced ? SyncItemStatus.Completed : SyncItemStatus.Failed;

                            hasRemoteChanges |= pair.IsOnlineChange;
                        }
                        else
                        {
                            // Nothing has changed in the global sync status table, so this means that this is just a zombie entry that is not needed anymore.
                            _logger.Verbose("Consolidating Project: {@Project}", syncingItem.Project);

                            // Set the local project's localSyncTimestamp.
                            var newLocalProject = localProjects[syncingItem.Project.project_id.Value];
                            // With no difference left, the row's local project is marked as synced
                            // at its own last_modified. The dictionary indexer throws when the
                            // row's project is no longer local, and the item is then marked
                            // failed.
                            newLocalProject.localSyncTimestamp = newLocalProject.last_modified;

                            await localDashboardService.UpdateProject(teamId, newLocalProject);
                        }

                        syncingItem.SetStatus(status);
                        // Only completed rows are removed; failed rows stay so their error remains
                        // visible, and completed ones stay too when KeepSceneAfterSync is on.
                        if (status == SyncItemStatus.Completed && !FeatureFlags.NewSyncingFramework.KeepSceneAfterSync)
                        {
                            syncingItems.Remove(syncingItem);
                        }
                    }
                    catch (SQLiteOptimisticConcurrencyException)
                    {
                        // Optimistic-concurrency conflicts abort the whole pass instead of failing
                        // a single row.
                        throw;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error syncing project {ProjectId} with name {ProjectName} in team {TeamId}",
                            syncingItem.Project.project_id, syncingItem.Project.name,
                            syncingItem.Project.team_id);

                        syncingItem.SetStatus(SyncItemStatus.Failed, e);
                    }
                }

                progress += projectStep;
                reportSyncProgress(new SyncProgressEventArgs(progress));
            }

            reportSyncProgress(new SyncProgressEventArgs(1f));
            return hasRemoteChanges;
        }

        /// <summary>
        /// Scene counterpart of SyncProjectPair, with the same direction rules and timestamp step.
        /// PermanentlyDeletedOnline deletes nothing here; it only stamps the local scene. The
        /// result variable holds a scene despite its name.
        /// </summary>
        private async Task<bool> SyncProjectScenePair(TeamId teamId,
            SyncingPair<RmpAssetBase> pair,
            IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService)
        {
            var onlineScene = pair.onlineAsset as RmpScene;
            var localScene = pair.localAsset as RmpScene;

            RmpScene onlineProject = null;
            
            switch (pair.status)
            {
                case SyncPairStatus.UpToDate:
                    return true;

                    case SyncPairStatus.NewLocal:
                    // For NewLocal, the scene returned by the remote store must keep the local
                    // scene's project and scene ids, or the local lookup below finds nothing and
                    // the timestamp update throws.
                    onlineProject = await remoteDashboardService.CreateScene(teamId, localScene.project_id, localScene);
                    break;

                case SyncPairStatus.NewOnline:
                    onlineProject = await localDashboardService.CreateScene(teamId, onlineScene.project_id, onlineScene);
                    break;

                case SyncPairStatus.DeletedLocal:
                case SyncPairStatus.ModifiedLocal:
                    await remoteDashboardService.UpdateScene(teamId, localScene);
                    onlineProject = localScene;
                    break;

                case SyncPairStatus.DeletedOnline:
                case SyncPairStatus.ModifiedOnline:
                    await localDashboardService.UpdateScene(teamId, onlineScene);
                    onlineProject = onlineScene;
                    break;

                case SyncPairStatus.PermanentlyDeletedOnline:
                    onlineProject = localScene;
                    break;
                case SyncPairStatus.Invalid:
                default:
                    throw new InvalidOperationException($"Not in the correct status: {pair.status}");
            }

            if (onlineProject == null)
                return false;

            // The lookup goes through projectScenes keyed by the result's project_id, so that
            // project must already have a local scene list.
            var newLocalScene =
                localDashboardService.dashboardData.projectScenes[onlineProject.project_id].Find(x =>
                    x.scene_id == onlineProject.scene_id);

            newLocalScene.localSyncTimestamp = onlineProject.last_modified;

            await localDashboardService.UpdateScene(newLocalScene.team_id, newLocalScene);

            return true;
        }

        /// <summary>
        /// Walks every local project's scene list, pairs its scenes with the remote list by scene
        /// id, adds pending rows, and syncs or marks as synced each scene row of that project. Both
        /// dashboards must hold the same number of project scene lists, or the pass throws before
        /// any change is made. Each project takes an equal share of progress, split evenly among
        /// its scene rows.
        /// </summary>
        private async Task<bool> SyncProjectScenes(TeamId teamId, IDashboardAPI localDashboardService, IDashboardAPI remoteDashboardService,
            Action<SyncProgressEventArgs> reportSyncProgress)
        {
            if (localDashboardService.dashboardData.projectScenes.Count != remoteDashboardService.dashboardData.projectScenes.Count)
                throw new InvalidOperationException("ProjectScenes is out of sync");
            
            var hasRemoteChanges = false;

            var progress = 0f;
            var projectStep = 1f / localDashboardService.dashboardData.projectScenes.Count;

            reportSyncProgress(new SyncProgressEventArgs(progress));

            foreach (var projectId in localDashboardService.dashboardData.projectScenes.Keys)
            {
                var project = localDashboardService.dashboardData.projects.Find(x => x.project_id == projectId);
                // A scene list whose project is missing from the local project list aborts the
                // pass, since rows need the project object.
                if (project == null)
                    throw new InvalidOperationException($"Project {projectId} not found");

                var syncingPairs = SyncingHelper.CheckSyncingStatus(
                    localDashboardService.dashboardData.projectScenes[projectId].ToDictionary(x => x.scene_id.Value),
                    remoteDashboardService.dashboardData.projectScenes[projectId].ToDictionary(x => x.scene_id.Value));

                foreach (var pair in syncingPairs)
                {
                    var scene = (RmpScene)pair.GetAsset();
                    if (!syncingItems.Any(x => x.Project.project_id == scene.project_id && x.Scene?.scene_id == scene.scene_id))
                    {
                        syncingItems.Add(new SyncingDashboardItem(project, scene, SyncItemStatus.Pending, pair.status));
                    }
                }

                // Rows are chosen from syncingItems rather than from the pairs, so rows left over
                // from earlier passes for this project are processed too.
                var scenes = syncingItems.Where(x => x.Scene != null && x.Scene.project_id == projectId).ToArray();

                // Zero scene rows gives infinity, but then the inner loop never runs.
                var itemStep = 1f / scenes.Length;
                for (var i = 0; i < scenes.Length; i++)
                {
                    var syncingItem = scenes[i];
                    
                    try
                    {
                        syncingItem.SetStatus(SyncItemStatus.InProgress);

                        var status = SyncItemStatus.Completed;
                        // Scene rows are matched to pairs by asset ID against scene_id.Value; -1
                        // means the scene has no pending difference.
                        var globalPairIndex = syncingPairs.FindIndex(x => x.GetAsset().ID == syncingItem.Scene.scene_id.Value);
                        if (globalPairIndex != -1)
                        {
                            // Found a match in the global status table, something has changed in this scene.
                            var pair = syncingPairs[globalPairIndex];

                            _logger.Verbose($"Syncing Scene: {{SceneId}}, Name: {{SceneName}}, ProjectId: {{ProjectId}}, Team: {{TeamId}}, Item: {{@syncingItem}}, Pair: {{@pair}}",
                                syncingItem.Scene.scene_id, syncingItem.Scene.name, syncingItem.Scene.project_id, syncingItem.Scene.team_id, syncingItem, pair);

                            var synced = await SyncProjectScenePair(teamId, pair, localDashboardService, remoteDashboardService);
                            
                            status = synced ? SyncItemStatus.Completed : SyncItemStatus.Failed;
                            
                            hasRemoteChanges |= pair.IsOnlineChange;
                        }
                        else
                        {
                            // Nothing has changed in the global sync status table, so this means that this is just a zombie entry that is not needed anymore.
                            
                            _logger.Verbose($"Consolidating Scene: {{SceneId}}, Name: {{SceneName}}, ProjectId: {{ProjectId}}, Team: {{TeamId}}, Item: {{@syncingItem}}",
                                syncingItem.Scene.scene_id, syncingItem.Scene.name, syncingItem.Scene.project_id, syncingItem.Scene.team_id, syncingItem);
                            
                            // Set the local scene's localSyncTimestamp.
                            var newLocalScene =
                                localDashboardService.dashboardData.projectScenes[projectId].Find(x =>
                                    x.scene_id == syncingItem.Scene.scene_id);

                            // A scene with no difference left is marked as synced at its own
                            // last_modified so it is not picked up again.
                            newLocalScene.localSyncTimestamp = newLocalScene.last_modified;

                            await localDashboardService.UpdateScene(newLocalScene.team_id, newLocalScene);
                        }

                        syncingItem.SetStatus(status);
                        if (status == SyncItemStatus.Completed && !FeatureFlags.NewSyncingFramework.KeepSceneAfterSync)
                        {
                            syncingItems.Remove(syncingItem);
                        }
                    }
                    catch (SQLiteOptimisticConcurrencyException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error syncing Project/Scene {ProjectId} / {SceneId}",
                            syncingItem.Scene.project_id, syncingItem.Scene.scene_id);
                        syncingItem.SetStatus(SyncItemStatus.Failed, e);
                    }

                    // Reports progress + projectStep × i × itemStep. With two projects (step 0.5)
                    // and four scenes (step 0.25), scene index 2 of the second project reports 0.5
                    // + 0.5 × 0.5 = 0.75. Because i is used rather than i + 1, a project's last
                    // report stays one item short of its share.
                    reportSyncProgress(new SyncProgressEventArgs(progress + projectStep * (i * itemStep)));
                }

                progress += projectStep;
            }

            reportSyncProgress(new SyncProgressEventArgs(1f));
            return hasRemoteChanges;
        }

        /// <summary>
        /// Re-arms the timer as one-shot: a period of -1 stops it from repeating, and each call
        /// replaces the earlier due time, so a burst of requests fires the callback once, after the
        /// last one. Before the timer exists the null-conditional makes this a no-op.
        /// </summary>
        internal void ResetSyncTimer(int syncDelayInMilliseconds)
        {
            _syncTimer?.Change(syncDelayInMilliseconds, -1);
        }

        /// <summary>
        /// Creates the timer disabled (due time and period both -1), with this instance as the
        /// callback state; it fires only after ResetSyncTimer sets a due time.
        /// </summary>
        private void StartProcessSceneQueue(CancellationToken cancellationToken)
        {
            _syncTimer = new Timer(SyncTimerCallback, this, -1, -1);
        }

        /// <summary>
        /// Shields the sync pass from subscriber errors: a throwing handler is logged and does not
        /// stop the sync.
        /// </summary>
        private void RaiseSyncingStarted(EventArgs args)
        {
            try
            {
                onSyncingStarted?.Invoke(this, args);
            }
            catch (Exception exception)
            {
                _logger.WithSourceInfo().Error(exception, "Failed to delegate 'onSyncingCompleted'");
            }
        }

        /// <summary>
        /// Same shielding for the completion event, which runs from SyncDashboardImpl's finally
        /// block; an exception here would otherwise replace the one being thrown.
        /// </summary>
        private void RaiseSyncingCompleted(SyncingDashboardCompletedArgs args)
        {
            try
            {
                onSyncingCompleted?.Invoke(this, args);
            }
            catch (Exception exception)
            {
                _logger.WithSourceInfo().Error(exception, "Failed to delegate 'onSyncingCompleted'");
            }
        }

        /// <summary>
        /// Queues a debounced sync request for a team and project, optionally narrowed to one scene
        /// and with scene syncing requested. Nothing is queued when the team's entitlements disable
        /// syncing. Each accepted request pushes the timer's due time back by the full delay, 5000
        /// ms by default. While no timer exists, requests still queue but nothing is scheduled.
        /// </summary>
        public void RequestSync(TeamId teamId, ProjectId projectId, SceneId sceneId = null, bool triggerSceneSync = false,
            DashboardAPI dashboardAPI = null)
        {
            // We need to make sure that the entitlements are loaded, which should be happening on app start.
            var entitlements = _commercialManager.GetSelectedTeamEntitlementsOrDefault();
            if (entitlements.DisableSyncing)
                return;

            // Schedule a sync dashboard and a scene sync to happen after the specified delay.
            // We want to reset the timer when more changes occur.
            var syncData = new SyncDashboardQueueData(dashboardAPI, teamId, projectId, sceneId, triggerSceneSync);
            _syncQueue.Enqueue(syncData);

            ResetSyncTimer(_syncDelayInMilliseconds);
        }

        /// <summary>
        /// Handler for the local dashboard's sync requests; it forwards the event's ids and flag
        /// but passes no dashboard API, so that field of the queued entry is null.
        /// </summary>
        private void OnSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            RequestSync(e.team_id, e.project_id, e.scene_id, e.TriggerSceneSync);
        }

        /// <summary>
        /// Copies a sample scene without naming a target project, passing a null project id to the
        /// remote copy.
        /// </summary>
        internal async Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IDashboardAPI localDashboardService, IProgress<float> progress = null)
        {
            return await CopySampleSceneToProjectImpl(teamId, null, rmpScene, localDashboardService, progress);
        }

        internal async Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IDashboardAPI localDashboardService, IProgress<float> progress = null)
        {
            return await CopySampleSceneToProjectImpl(teamId, projectId, rmpScene, localDashboardService, progress);
        }

        /// <summary>
        /// Has the remote store copy the sample, reloads remote data, and checks that a destination
        /// project and scene came back. It then replays them into the local store as NewOnline
        /// pairs, so they are created locally and stamped with their remote last_modified. The
        /// project is created only if no local project has that id. Progress is reported at 0.1,
        /// 0.4, 0.7 and 1. The scene returned is the local copy, looked up again by id.
        /// </summary>
        private async Task<RmpScene> CopySampleSceneToProjectImpl(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IDashboardAPI localDashboardService, IProgress<float> progress = null)
        {
            progress?.Report(0.1f);
            var remoteDashboardService = _remoteDashboardServiceFactory.Invoke();
            var copiedResults = await remoteDashboardService.CopySampleSceneToProject(teamId, projectId, rmpScene);
            
            await remoteDashboardService.LoadData(teamId);
            
            progress?.Report(0.4f);

            if (!CopiedSampleSceneIsValid(copiedResults))
                throw new Exception("Copied sample scene did not validate");

            if (localDashboardService.dashboardData.projects.Find(x =>
                    x.project_id == copiedResults.destination_project.project_id) == null)
            {
                // The bool results of both pair syncs are ignored; a failed local create shows up
                // only as the final lookup finding nothing.
                await SyncProjectPair(teamId, new SyncingPair<RmpAssetBase>(null, copiedResults.destination_project, SyncPairStatus.NewOnline), localDashboardService, remoteDashboardService);
            }
            
            progress?.Report(0.7f);
            await SyncProjectScenePair(teamId, new SyncingPair<RmpAssetBase>(null, copiedResults.destination_scene, SyncPairStatus.NewOnline), localDashboardService, remoteDashboardService);

            progress?.Report(1f);
            // Returns the stored local scene rather than the remote result, so the caller gets the
            // object carrying the new localSyncTimestamp.
            return localDashboardService.dashboardData.projectScenes[copiedResults.destination_scene.project_id].Find(x => x.scene_id == copiedResults.destination_scene.scene_id);
        }

        /// <summary>
        /// A copy counts as valid only when both the destination project and scene are present; a
        /// null result object throws a NullReferenceException here.
        /// </summary>
        private static bool CopiedSampleSceneIsValid(RmpCopySampleAssetsResult result)
        {

            if (result.destination_project == null)
                return false;

            if (result.destination_scene == null)
                return false;


            return true;
        }
    }
}
