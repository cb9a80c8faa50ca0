/*
 * Holds the runtime logic shared by every platform: the constructor builds the session, local
 * texture library, temp persistence, device receivers, managers and scene manager, and the login,
 * team and dashboard APIs and syncing objects are handed in later through the Initialize methods.
 * A successful login loads and syncs the user's teams and selects one. A team change clears the
 * dashboard, then loads membership role, entitlements, promo tiles, presets and dashboard data,
 * syncs, and loads sample scenes. Only one scene is active at a time: OpenScene replaces it and
 * hooks its world events, and UnloadScene unhooks them. Wi-Fi and face capture frames go to the
 * active scene's world, and Dispose tears everything down in a fixed order.
 */
namespace StudioRuntimes
{
    using DeviceLibrary.Interfaces;
    using Entities.Animation.Actions.LiveActions;
    using Entities.Animation.ClipPlayer;
    using Entities.Connection.DataTransport;
    using static Entities.Events.LiveInputEvents;
    using Entities.Helper;
    using Entities.Persistence.Texture;
    using EntitiesUserFunctions.Commands.CoilPro;
    using EntityTypes.LiveInputFrames;
    using BeldaRel.models;
    using JalvorixTeams.models;
    using JalvorixTeams.models.assets;
    using JalvorixTeams.models.ValueObjects;
    using Serilog;
    using StudioRuntimes.Exceptions;
    using StudioRuntimes.FileAPI.Dashboard;
    using StudioRuntimes.FileAPI.Scene;
    using StudioRuntimes.FileAPI.Team;
    using StudioRuntimes.Login;
    using StudioRuntimes.Managers;
    using StudioRuntimes.Syncing;
    using StudioRuntimes.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Core StudioRuntime class that should have logic that is common regardless of the environment the StudioRuntime is running on.
    /// All cross-platform logic should be encapsulated here.
    /// Environment specific code and/or long running task tasks should be executed using StudioRuntime.
    /// </summary>
    public class StudioRuntimeCore : IStudioRuntime, IDisposable
    {
        #region Fields
        /// <summary>
        /// Null until InitializeLoginManager runs, which accepts it only once.
        /// </summary>
        public Login.ILoginAPI loginAPI { get; private set; }
        /// <summary>
        /// Set together with dashboardAPI by InitializeAPIs; team selection, dashboard refresh and
        /// OpenScene all compare against its selectedTeamId.
        /// </summary>
        public ITeamAPI teamAPI { get; private set; }
        public IDashboardAPI dashboardAPI { get; private set; }
        /// <summary>
        /// Builds the per-scene persistence that OpenScene and the synchronous Sync path wrap in a
        /// SceneAPI.
        /// </summary>
        protected IScenePersistenceFactory ScenePersistenceFactory { get; private set; }
        /// <summary>
        /// The concrete manager is kept privately so this class can call Initialize,
        /// LoadSelectedTeamEntitlements and DeInitialize, while callers only get the interface.
        /// </summary>
        private readonly CommercialManager _commercialManager;
        public ICommercialManager CommercialManager => _commercialManager;
        private readonly InfoManager _infoManager;
        public IInfoManager InfoManager => _infoManager;
        private readonly JalvorixDeviceManager _jalvorixDeviceManager;
        public IJalvorixDeviceManager JalvorixDeviceManager => _jalvorixDeviceManager;
        private readonly PresetsManager _presetsManager;
        public IPresetsManager PresetsManager => _presetsManager;
        private readonly InputPairingManager _inputPairingManager;
        public IInputPairingManager InputPairingManager => _inputPairingManager;
        /// <summary>
        /// Either injected or created in the constructor; its hasInternetConnectivity flag gates
        /// sample scene loading, Sync and the session subscription after login.
        /// </summary>
        public IInternetConnectivityManager ConnectivityManager { get; }
        public SceneManager sceneManager { get; private set; }
        protected DashboardSyncing dashboardSyncing { get; private set; }
        /// <summary>
        /// Derived rather than stored, so it stays null until InitializeSyncing supplies a
        /// DashboardSyncing.
        /// </summary>
        public SceneSyncing sceneSyncing => dashboardSyncing?.SceneSyncing;
        /// <summary>
        /// Optional: every use checks for null, except the runAsync branch of Sync.
        /// </summary>
        public TeamSyncing teamSyncing { get; private set; }
        public BeldaRel.Session session { get; }
        public ReceiversManager receiversManager { get; }
        internal LocalTextureLibrary localTextureLibrary { get; private set; }
        internal BeldaRel.ObjectPersistence.TempPersistence tempPersistence { get; private set; }

        /// <summary>
        /// Root folder shared by the local texture library and temp persistence; ClearCache deletes
        /// it with its contents.
        /// </summary>
        internal string persistentPath { get; }
        protected ILogger Logger { get; }
        private readonly IErrorReporter _errorReporter;
        /// <summary>
        /// When false, OnLoginSuccess stops after setting up the user session and avatar, so no
        /// teams are synced, loaded or selected.
        /// </summary>
        public bool autoLoadUserDataOnLogin { get; internal set; } = true;
        #endregion

        #region Methods
        /// <summary>
        /// Initializes a new instance of the <see cref="StudioRuntimeCore"/> class.
        /// </summary>
        /// <param name="logger">User provided logger.</param>
        /// <param name="environment">User provided environment (e.g. dev, prod, etc.).</param>
        /// <param name="persistentPath">Folder used for local persistence.</param>
        internal StudioRuntimeCore(ILogger logger, JalvorixTeams.models.auth.AuthEnvironment environment, string persistentPath,
            IWiFiManager wifiManager = null, IUSBManager usbManager = null, IInternetConnectivityManager internetConnectivityManager = null, IErrorReporter errorReporter = null)
        {
            // Only this contextual logger goes to the texture library, info, presets and scene
            // managers; the session, commercial and device managers get the logger as passed in.
            this.Logger = logger.ForContext<StudioRuntimeCore>();

            this.persistentPath = persistentPath;
            this.localTextureLibrary = new LocalTextureLibrary(this.persistentPath, Logger);
            this.tempPersistence = new BeldaRel.ObjectPersistence.TempPersistence(this.persistentPath);
            // The session gets the same texture library and temp persistence instances that the
            // scene manager receives below, so both work on one local store.
            this.session = new BeldaRel.Session(logger, localTextureLibrary: this.localTextureLibrary, tempPersistence: this.tempPersistence, environment: environment);
            // Either manager may be null; the receivers manager exposes what it was given, which
            // is why the subscriptions below are guarded.
            this.receiversManager = new ReceiversManager(wifiManager, usbManager);

            // device manager events:
            if (receiversManager.WifiManager != null)
            {
                // Sensor hub frames arriving over Wi-Fi are forwarded to the active scene's world
                // by WifiManagerOnDataProcessed.
                this.receiversManager.WifiManager.onDataProcessed += this.WifiManagerOnDataProcessed;
            }

            if (receiversManager.FaceCaptureReceiver != null)
            {
                // Face capture frames take the same route through
                // FaceCaptureReceiverOnDataProcessed; Dispose removes both handlers.
                this.receiversManager.FaceCaptureReceiver.onDataProcessed += this.FaceCaptureReceiverOnDataProcessed;
            }

            // The commercial manager is built first because the presets and input pairing managers
            // below take it as a dependency.
            _commercialManager = new CommercialManager(logger, this.session, CommercialManagerHelper.IsPublicTestEnvironment(environment));
            _jalvorixDeviceManager = new JalvorixDeviceManager(logger, usbManager, wifiManager);
            // When no connectivity manager is injected, one is created and started here, so it is
            // always non-null after construction.
            ConnectivityManager = internetConnectivityManager ?? InternetConnectivityManager.CreateAndStart(1000);
            _infoManager = new InfoManager(Logger, session, ConnectivityManager);
            _presetsManager = new PresetsManager(Logger, CommercialManager);
            _inputPairingManager = new InputPairingManager(CommercialManager, JalvorixDeviceManager);
            _errorReporter = errorReporter;

            // The scene manager shares the session and the local stores built above; OpenScene and
            // UnloadScene go through it.
            this.sceneManager = new SceneManager(Logger, this.session, this.tempPersistence, this.localTextureLibrary);
        }


        #region File APIs
        /// <summary>
        /// Must run before login handling, team changes or scene opening, since those dereference
        /// teamAPI and dashboardAPI without null checks.
        /// </summary>
        internal void InitializeAPIs(ITeamAPI teamAPI, IDashboardAPI dashboardAPI, IScenePersistenceFactory scenePersistenceFactory)
        {
            this.teamAPI = teamAPI;
            teamAPI.onTeamChanged += TeamAPI_onTeamChanged;

            _commercialManager.Initialize(teamAPI);
            // Receives loginAPI as it is at this moment, which is still null if
            // InitializeLoginManager has not run yet.
            _presetsManager.Initialize(teamAPI, loginAPI);

            this.dashboardAPI = dashboardAPI;
            // Deleting a scene or a project on the dashboard unloads the active scene when it is
            // affected.
            dashboardAPI.onSceneDeleted += StudioData_onSceneDeleted;
            dashboardAPI.onProjectDeleted += DashboardAPI_onProjectDeleted;
            this.ScenePersistenceFactory = scenePersistenceFactory;
        }

        /// <summary>
        /// Accepts one non-null DashboardSyncing; a second call throws, and listening for remote
        /// changes starts immediately.
        /// </summary>
        internal void InitializeSyncing(DashboardSyncing dashboardSyncing)
        {
            if (this.dashboardSyncing != null)
            {
                throw new InvalidOperationException("DashboardSyncing must only initialize on start");
            }

            this.dashboardSyncing = dashboardSyncing ?? throw new ArgumentNullException(nameof(dashboardSyncing));

            StartListenToDashboardDataChanges();
        }

        /// <summary>
        /// Start and Stop come in pairs: both pass dashboardAPI to the syncing object and add or
        /// remove the RemoteChanged handler.
        /// </summary>
        internal void StartListenToDashboardDataChanges()
        {
            dashboardSyncing.StartListenToDataChanges(dashboardAPI);
            dashboardSyncing.RemoteChanged += DashboardSyncing_OnRemoteChanged;
        }

        internal void StopListenToDashboardDataChanges()
        {
            dashboardSyncing.StopListenToDataChanges(dashboardAPI);
            dashboardSyncing.RemoteChanged -= DashboardSyncing_OnRemoteChanged;
        }

        /// <summary>
        /// The local dashboard is reloaded only when the sync reports true, so a sync that changes
        /// nothing costs no reload.
        /// </summary>
        internal async Task SyncDashboard(TeamId teamId)
        {
            if (await dashboardSyncing.SyncDashboard(teamId))
            {
                await RefreshLocalDashboard(teamId);
            }
        }

        internal async Task RefreshLocalDashboard(TeamId teamId)
        {
            // avoid refreshing another team that we may have switched to
            if (teamAPI.selectedTeamId != teamId)
            {
                return;
            }

            // Progress is not reported for this reload; UpdateSelectedTeam reports its own load
            // separately.
            await dashboardAPI.LoadData(teamId, progress: null);
        }

        /// <summary>
        /// As an async void event handler it must catch its own exceptions; they are logged here
        /// instead of escaping to the caller's context.
        /// </summary>
        private async void DashboardSyncing_OnRemoteChanged(object sender, ChangesEventArgs e)
        {
            try
            {
                await RefreshLocalDashboard(e.TeamId);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }
        #endregion


        /// <summary>
        /// A null argument is accepted and leaves team syncing off; because the field then stays
        /// null, a later call may still set it.
        /// </summary>
        internal void InitializeTeamSyncing(TeamSyncing teamSyncing)
        {
            if (this.teamSyncing != null)
            {
                throw new InvalidOperationException("TeamSyncing must only initialize on start");
            }

            this.teamSyncing = teamSyncing;
            if (this.teamSyncing != null)
            {
                this.teamSyncing.StartListenToDataChanges();
            }
        }

        /// <summary>
        /// A second call throws; the three login events are hooked here and unhooked in Dispose.
        /// </summary>
        internal void InitializeLoginManager(Login.ILoginAPI loginAPI)
        {
            if (this.loginAPI != null)
            {
                throw new Exception("ILoginAPI must only initialize on start");
            }

            this.loginAPI = loginAPI;
            this.loginAPI.onUserLoginSuccess += LoginAPI_onUserLoginSuccess;
            this.loginAPI.onUserLogout += LoginAPI_onUserLogout;
            this.loginAPI.onUserTokensUpdated += LoginAPI_onUserTokensUpdated;
        }



        /// <summary>
        /// Expects InitializeLoginManager and InitializeAPIs to have run, since loginAPI,
        /// dashboardAPI and teamAPI are dereferenced without null checks.
        /// </summary>
        public virtual void Dispose()
        {
            this.Logger.Information(this.GetType().Name + " - Disposing");
            // Pending cancellation token sources are cancelled and disposed before any component
            // is torn down.
            JalvorixTeams.CancellationTokenSourceProvidersManager.CancelAndDisposeAll();

            #region Login Manager
            this.loginAPI.onUserTokensUpdated -= LoginAPI_onUserTokensUpdated;
            this.loginAPI.onUserLoginSuccess -= LoginAPI_onUserLoginSuccess;
            this.loginAPI.onUserLogout -= LoginAPI_onUserLogout;
            this.loginAPI.Dispose();
            #endregion

            #region SceneManager
            // The active scene is unloaded before the scene manager is disposed, so its world
            // handlers are removed and its SceneAPI is detached from the dashboard and syncing.
            this.UnloadActiveScene();
            this.sceneManager.Dispose();
            #endregion

            #region StudioSession
            this.session.Dispose();
            this.localTextureLibrary.Dispose();
            #endregion

            #region Device manager
            // Unsubscribes exactly the handlers the constructor attached, under the same null
            // checks.
            if (this.receiversManager.WifiManager != null)
            {
                this.receiversManager.WifiManager.onDataProcessed -= this.WifiManagerOnDataProcessed;
            }

            if (this.receiversManager.FaceCaptureReceiver != null)
            {
                this.receiversManager.FaceCaptureReceiver.onDataProcessed -= this.FaceCaptureReceiverOnDataProcessed;
            }

            this.receiversManager.Dispose();

            #endregion

            #region Internal

            TaskHelper.DisposeAllActiveThreads();
            #endregion

            #region FileAPI -- Orders getting Disposed matters
            // Event handlers are removed before their sources are disposed, and dashboard syncing
            // stops listening while dashboardAPI, which it is given, is still alive.
            this.dashboardAPI.onSceneDeleted -= StudioData_onSceneDeleted;
            this.dashboardAPI.onProjectDeleted -= DashboardAPI_onProjectDeleted;
            this.teamAPI.onTeamChanged -= TeamAPI_onTeamChanged;
            this.teamAPI.Dispose();
            this.dashboardSyncing?.StopListenToDataChanges(dashboardAPI);
            this.dashboardAPI.Dispose();
            this.teamSyncing?.StopListenToDataChanges();
            this.teamSyncing?.Dispose();
            #endregion

            // The temp persistence cache is cleared last, after everything that could still write
            // to it has been disposed.
            this.tempPersistence.ClearCache();
        }

        /// <summary>
        /// Removes the whole persistent folder, including texture library and temp persistence
        /// data, not only a cache subfolder.
        /// </summary>
        internal void ClearCache()
        {
            Entities.Abstractions.Helper.IO.IOHelper.DeleteFolder(this.persistentPath, deleteContents: true);
        }

        #region Login Handeling
        private void LoginAPI_onUserLogout(object sender, StudioUser e)
        {
            OnUserLogout();
        }

        /// <summary>
        /// Async void handler: a failed login load is logged as fatal and passed to the error
        /// reporter when one was supplied.
        /// </summary>
        private async void LoginAPI_onUserLoginSuccess(object sender, StudioUser e)
        {
            try
            {
                await OnLoginSuccess();
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "OnLoginSuccess failed");
                _errorReporter?.ReportError(ex);
            }
        }

        /// <summary>
        /// Keeps the session in step with refreshed tokens, so later session requests use the
        /// current user session.
        /// </summary>
        private void LoginAPI_onUserTokensUpdated(object sender, System.EventArgs args)
        {
            session.SetUserSession(this.loginAPI.userSession);
        }
        #endregion

        #region File API
        /// <summary>
        /// Only a deletion of the project that holds the active scene unloads it; other project
        /// deletions are ignored here.
        /// </summary>
        private void DashboardAPI_onProjectDeleted(object sender, RmpProject project)
        {
            var currentScene = sceneManager.GetActiveIStudioScene();
            if (currentScene != null && project.project_id == currentScene.projectId)
            {
                UnloadScene(currentScene.sceneId);
            }
        }

        /// <summary>
        /// Virtual async void handler; exceptions from OnTeamChanged are logged as fatal rather
        /// than rethrown.
        /// </summary>
        protected virtual async void TeamAPI_onTeamChanged(object sender, TeamChangedEventArgs args)
        {
            try
            {
                await OnTeamChanged(args.Team.team_id);
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Failed to change team.");
            }
        }

        /// <summary>
        /// The base implementation ignores teamId: UpdateSelectedTeam reads teamAPI.selectedTeamId
        /// itself, and overrides receive the id from the event.
        /// </summary>
        protected virtual async Task OnTeamChanged(TeamId teamId)
        {
            await UpdateSelectedTeam();
        }

        private void StudioData_onSceneDeleted(object sender, RmpScene scene)
        {
            UnloadScene(scene.scene_id);
        }

        /// <summary>
        /// Progress starts at offset 0 with steps of 0.1. With team syncing, five steps bring the
        /// offset to 0.5, so the next width is (1 - 0.5) * 0.5 = 0.25 and the dashboard load and
        /// sync get 0.5 and 0.75. Without it the offset is 0.4, the width 0.3, and the two get 0.4
        /// and 0.7.
        /// </summary>
        protected virtual async Task UpdateSelectedTeam()
        {
            float baseProgress = 0.0f;
            float taskPercentage = (1 - baseProgress) * 0.1f;
            var progressTask = new StudioRuntimeTask("Updating selected team", StudioRuntimeTaskId.LoadingTeamData, 0f, 20f);
            // The task is listed in the dashboard's progressors while loading; the finally block
            // reports 1 and removes it, whether or not loading succeeds.
            dashboardAPI.progressors.Add(progressTask);
            progressTask.Report(baseProgress);

            try
            {
                this.Logger.Information("Updating data for selected team: {TeamId}", this.teamAPI.selectedTeamId);
                // The previous team's scene and dashboard data are cleared before anything of the
                // new team is loaded.
                UnloadAndClearDashboardData();
                if (teamSyncing != null)
                {
                    await teamSyncing.SyncTeamData(loginAPI.user.userId, this.teamAPI.selectedTeamId, new Progress(progressTask.Report, baseProgress, taskPercentage));
                    baseProgress += taskPercentage;
                }

                // First throws when the logged-in user is not among the team's members, which ends
                // the update before entitlements or data are loaded.
                await this.loginAPI.SetUserRole(teamAPI.teamData.teamMembers.First(x => x.userId == loginAPI.user.userId).role);
                baseProgress += taskPercentage;
                this.Logger.Information("User role in selected team set to: {UserRole}", this.loginAPI.user.role);
                
                // Setup commercial manager
                _commercialManager.LoadSelectedTeamEntitlements();
                baseProgress += taskPercentage;
                
                // Load promo tiles
                await InfoManager.TryLoadPromoTiles(this.teamAPI.selectedTeamId);
                baseProgress += taskPercentage;
                
                // Load presets
                _presetsManager.LoadPresets();
                baseProgress += taskPercentage;
                
                // The width is recomputed from the remaining share, so the dashboard load and the
                // sync split the rest of the bar.
                taskPercentage = (1 - baseProgress) * 0.5f;
                await dashboardAPI.LoadData(this.teamAPI.selectedTeamId, new Progress(progressTask.Report, baseProgress, taskPercentage));
                baseProgress += taskPercentage;
                // runAsync is false, so the sync finishes before sample scenes load and before
                // dashboard-loaded is raised.
                await Sync(teamAPI.selectedTeamId, runAsync: false, new Progress(progressTask.Report, baseProgress, taskPercentage));

                await TryLoadSampleScenesIfNotLoaded();

                // Raised only when every step above succeeded; an exception skips it but still
                // runs the finally block.
                this.dashboardAPI.RaiseDashboardDataLoaded();
            }
            finally
            {
                progressTask.Report(1);
                dashboardAPI.progressors.Remove(progressTask);
            }
        }

        /// <summary>
        /// Both copy methods delegate to dashboardSyncing and require InitializeSyncing to have
        /// run.
        /// </summary>
        public async Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IProgress<float> progress = null)
        {
            return await this.dashboardSyncing.CopySampleScene(rmpScene, teamId, this.dashboardAPI, progress);
        }

        public async Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IProgress<float> progress = null)
        {
            return await dashboardSyncing.CopySampleSceneToProject(teamId, projectId, rmpScene, dashboardAPI, progress);
        }

        /// <summary>
        /// Returns at once when samples are already loaded; offline, nothing is fetched, yet the
        /// elapsed time is still logged.
        /// </summary>
        protected async Task TryLoadSampleScenesIfNotLoaded()
        {
            if (this.dashboardAPI.IsSampleScenesLoaded())
            {
                return;
            }

            var startTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                if (ConnectivityManager.hasInternetConnectivity)
                {
                    this.dashboardAPI.UpdateSampleScenes(await session.ListSampleScenes());
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to load samples scenes.");
            }
            finally
            {
                // Timestamp ticks are turned into milliseconds: a difference of 2,500,000 ticks
                // with a Frequency of 10,000,000 gives 2,500,000 * 1000 / 10,000,000 = 250 ms.
                Logger.Information("Sample scenes loaded in {elapsedTime} ms", (System.Diagnostics.Stopwatch.GetTimestamp() - startTimestamp) * 1000d / System.Diagnostics.Stopwatch.Frequency);
            }
        }

        /// <summary>
        /// Syncs the current team with RMP.
        /// </summary>
        protected async Task Sync(TeamId teamId, bool runAsync, IProgress<float> progress)
        {
            // Game Sender will have it's own SceneManager instance so there won't be a need to sync.
            if (this.dashboardSyncing == null || this.sceneSyncing == null || !ConnectivityManager.hasInternetConnectivity)
            {
                return;
            }

            // The user id is read once, before syncing, and every SceneAPI built by the factory
            // below is stamped with it.
            var userId = this.loginAPI.user.userId;
            if (runAsync)
            {
                // The async path only queues team and dashboard sync requests and returns without
                // waiting; it also needs teamSyncing to be set.
                this.teamSyncing.RequestSync(teamId, null, null, false);
                this.dashboardSyncing.RequestSync(teamId, null, null);
            }
            else
            {
                // SyncTeam receives a factory that builds a SceneAPI for each scene it needs to
                // sync, plus RefreshLocalDashboard as a callback.
                await this.dashboardSyncing.SyncTeam(teamId, this.sceneSyncing, async (_, projectId, sceneId) =>
                {
                    var scenePersistence = await ScenePersistenceFactory.Create(teamId, projectId, sceneId);
                    var sceneAPI = new SceneAPI(Logger, teamId, projectId, sceneId, scenePersistence, localTextureLibrary);
                    sceneAPI.SetUserId(userId);
                    return sceneAPI;
                }, RefreshLocalDashboard, progress);
            }
        }
        #endregion

        #region User Session Management
        /// <summary>
        /// The scene is unloaded before the data is cleared, so no open scene is left pointing at
        /// cleared dashboard data.
        /// </summary>
        private void UnloadAndClearDashboardData()
        {
            UnloadActiveScene();
            dashboardAPI.ClearData();
        }

        /// <summary>
        /// Throws when the user has no teams. The stored selection is kept only if that team is
        /// still in the list, otherwise a default is chosen.
        /// </summary>
        private async Task SelectLastSelectedOrDefaultTeam()
        {
            if (this.teamAPI.rootData.teams.Count == 0)
            {
                throw new InvalidOperationException(string.Format("No teams found for user {0}", loginAPI.user));
            }

            // get last selected team
            var selectedTeamId = this.teamAPI.rootData.GetSelectedTeamId(loginAPI.user.userId);
            if (selectedTeamId != null)
            {
                selectedTeamId = this.teamAPI.rootData.teams.FirstOrDefault(x => x.team_id == selectedTeamId)?.team_id;
            }

            // default to team for the current user with the latest created_at property
            if (selectedTeamId == null)
            {
                // Newest created_at wins; ties are broken with ThenBy on a bool, and false sorts
                // before true, so a team not created by the user comes before one created by them.
                selectedTeamId = this.teamAPI.rootData.teams.OrderByDescending(x => x.created_at).ThenBy(x => x.created_by == loginAPI.user.userId).First().team_id;
            }

            // The logged-in user is set on the team API before the team is selected.
            teamAPI.SetLoggedInUser(this.loginAPI.user.userId);
            await teamAPI.SelectTeam(selectedTeamId);
        }

        /// <summary>
        /// Event handler for LoginAPI onUserLoginSuccess
        /// </summary>
        protected virtual async Task OnLoginSuccess()
        {
            var progressTask = new StudioRuntimeTask("Loading teams", StudioRuntimeTaskId.LoadingTeams, 0f, 0f);
            dashboardAPI.progressors.Add(progressTask);
            try
            {
                UserId userId = loginAPI.user.userId;
                Logger.Information("User logged in: {userId}", userId);
                dashboardAPI.SetUserId(userId); // Allows for if not to be seperated by user
                this.teamAPI.SetLoggedInUser(this.loginAPI.user.userId);
                progressTask.Report(0.2f);
                // A DummyLoginAPI gets no session setup, no avatar fetch and, below, no session
                // subscription.
                if (!(this.loginAPI is DummyLoginAPI))
                {
                    this.session.SetUserSession(this.loginAPI.userSession);
                    // The avatar is fetched on a background task that is not awaited, so loading
                    // teams does not wait for it.
                    TaskHelper.FireAndForgetExecute(Task.Run(async () =>
                    {
                        var avatar = await this.session.GetCurrentUserAvatarByteArray();
                        await this.loginAPI.SetUserAvatar(avatar);
                    }));
                }

                if (!this.autoLoadUserDataOnLogin)
                {
                    return;
                }
                Logger.Information("Loading teams");
                progressTask.Report(0.6f);
                if (this.teamSyncing != null)
                {
                    await this.teamSyncing.SyncTeams((float f) =>
                    {
                        progressTask.Report(0.6f + 0.2f * f);
                    });
                }

                List<RmpTeam> teams = await this.teamAPI.LoadTeams();
                Logger.Information("Loaded {teams} teams", teams.Count);
                progressTask.Report(0.9f);

                // Selection happens only after the teams are loaded, because it reads
                // teamAPI.rootData.teams.
                await SelectLastSelectedOrDefaultTeam();
                if (!(this.loginAPI is DummyLoginAPI) && ConnectivityManager.hasInternetConnectivity)
                {
                    // Subscriptions use whatever team the selection left in
                    // teamAPI.selectedTeamId.
                    await this.session.SubscribeAll(this.teamAPI.selectedTeamId);
                }
            }
            finally
            {
                dashboardAPI.progressors.Remove(progressTask);
            }
        }

        /// <summary>
        /// Event handler for LoginAPI onUserLogout
        /// </summary>
        protected virtual void OnUserLogout()
        {
            UnloadAndClearDashboardData();
            _commercialManager.DeInitialize();
        }

        #endregion

        #region SceneManager
        /// <summary>
        /// Opens a scene of the selected team, optionally syncing it first.
        /// </summary>
        /// <param name="progressor">Used to get the progress of the downloaded assets</param>
        public virtual async Task<StudioScene> OpenScene(TeamId teamId, ProjectId projectId, SceneId sceneId, StudioRuntimeTask progressor = null, bool sync = true, bool asNewScene = false)
        {
            // Only scenes of the selected team can open; asking for the already active scene
            // returns it without re-syncing, even when asNewScene is true.
            if (teamAPI.selectedTeamId != teamId)
            {
                throw new TeamMismatchException(teamAPI.selectedTeamId, teamId);
            }
            if (sceneManager.activeSceneId == sceneId)
            {
                return sceneManager.GetActiveStudioScene();
            }

            // The scene must be listed under that project in the loaded dashboard data, otherwise
            // SceneNotFoundException is thrown.
            if (!this.dashboardAPI.dashboardData.projectScenes[projectId].Exists(x => x.scene_id == sceneId))
            {
                throw new SceneNotFoundException(sceneId);
            }

            var logger = this.Logger;
            // Each opening builds a new SceneAPI over fresh persistence from the factory.
            var sceneAPI = new SceneAPI(logger, teamId, projectId, sceneId, await ScenePersistenceFactory.Create(teamId, projectId, sceneId), this.localTextureLibrary);
            sceneAPI.SetUserId(this.loginAPI.user.userId);

            if (asNewScene)
            {
                await sceneAPI.MarkSceneAsNew();
            }

            // The SceneAPI is attached to the dashboard before syncing starts; UnloadScene
            // detaches it.
            this.dashboardAPI?.Attach(sceneAPI);
            
            // Sync
            if (this.sceneSyncing != null)
            {
                this.sceneSyncing.AttachEvents(sceneAPI, teamId, projectId, sceneId);

                // With sync on, sync progress gets start 0.05 and width 0.8 and loading gets 0.85
                // and 0.15, so loading follows the sync; without sync, loading gets the whole 0 to
                // 1.
                var syncProgress = sync
                    ? new SyncProgress(e => { progressor?.Report(e.Percent, e.Title); }, 0.05f, 0.8f)
                    : null;

                var syncJob = this.sceneSyncing.RequestSync(sceneAPI, teamId, projectId, sceneId, true, false, syncProgress);

                // Sync is only awaited when requested, and any failure it raises is swallowed, so
                // the scene still opens.
                try
                {
                    if (sync)
                    {
                        await syncJob.EnqueuedTask;
                    }
                }
                catch
                {
                    // Continue
                }
            }
            
            // The previous scene stays open during sync and is unloaded only just before the new
            // one loads.
            UnloadScene(sceneManager.activeSceneId);
            progressor?.Report(progressor.CurrentProgress, "Loading scene");
            var progress = sync 
                ? new Progress(f => progressor?.Report(f), 0.85f, 0.15f)
                : new Progress(f => progressor?.Report(f), 0f, 1f);
            var scene = await sceneManager.OpenScene(sceneAPI, progress);
            // These three handlers are removed again in UnloadScene.
            scene.world.onLiveInput += AddLiveInputAssets;
            scene.world.onFinishRecording += AddRecordedAssets;
            scene.world.OnLiveActorClipAddCoil += World_OnLiveActorClipAddCoil;

            return scene;
        }

        public void UnloadActiveScene()
        {
            if (sceneManager.GetActiveStudioScene() != null)
            {
                UnloadScene(sceneManager.activeSceneId);
            }
        }

        /// <summary>
        /// Returns false for a null id or a scene the manager does not know; otherwise world
        /// handlers come off first, then the scene is unloaded and its SceneAPI detached.
        /// </summary>
        public virtual bool UnloadScene(SceneId sceneId)
        {
            if (sceneId == null)
            {
                return false;
            }
            var scene = sceneManager.GetSceneFromId(sceneId);
            if (scene == null)
            {
                return false;
            }
            if (scene.world != null)
            {
                scene.world.onLiveInput -= AddLiveInputAssets;
                scene.world.onFinishRecording -= AddRecordedAssets;
                scene.world.OnLiveActorClipAddCoil -= World_OnLiveActorClipAddCoil;
            }

            sceneManager.UnloadScene(sceneId);

            if (scene.sceneAPI != null)
            {
                this.dashboardAPI?.Detach(scene.sceneAPI);
                this.sceneSyncing?.DetachEvents(scene.sceneAPI);
            }

            return true;
        }

        /// <summary>
        /// Async void handler: the model and the action are created concurrently in the active
        /// scene, and Set runs in finally on success and failure alike.
        /// </summary>
        private async void AddLiveInputAssets(object sender, LiveInputAssetsEventArg liveInputAssets)
        {
            try
            {
                var tasks = new Task[]
            {
                sceneManager.GetActiveStudioScene().CreateSceneElement(liveInputAssets.liveInputEntity, RmpAssetType.Model),
                sceneManager.GetActiveStudioScene().CreateSceneElement(liveInputAssets.liveInputAction, RmpAssetType.Actions),
            };
            
                await Task.WhenAll(tasks);
                Logger.Information($"{liveInputAssets.liveInputEntity.name} connected");
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Failed to add live input assets.");
            }
            finally
            {
                liveInputAssets.Set();
            }
        }

        private async void AddRecordedAssets(object sender, RecordingAssetsEventArg recordingAssets)
        {
            try
            {
                var recordedClip = recordingAssets.NewClip;
                var activeScene = this.sceneManager.GetActiveStudioScene();
                // A ClipGroup is stored as layered clips; any other clip as a plain clip.
                var type = recordedClip is ClipGroup ? RmpAssetType.LayeredClips : RmpAssetType.Clips;

                /// Added quick fix to ensure missing take folders are put in the depth of the original folders and not the root.
                StudioFolder parentStudioFolder = null;
                // With a RecordingContext the clip goes into the clip folder named by its
                // FolderId; otherwise the parent stays null.
                if (recordingAssets.RecordingContext is RecordingContext context)
                {
                    parentStudioFolder = activeScene.FindFolderById(context.FolderId, EntityTypes.Folders.FolderCategory.CLIP_FOLDER);
                }
                
                Console.WriteLine("recordingAssets.newClips: " + recordedClip);
                await activeScene.CreateSceneElement(recordedClip, type, parentStudioFolder);
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Failed to add recorded assets.");
            }
            finally
            {
                recordingAssets.Set();
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException for an action that is not a BaseLiveAction; that,
        /// like a missing active scene, is caught and logged.
        /// </summary>
        private void World_OnLiveActorClipAddCoil(object sender, LiveActorClipAddCoilEventArg e)
        {
            try
            {
                var command = new LiveActorClipAddCoilCommand(e.LiveClip, e.CoilRootEntity, (BaseLiveAction)e.CoilLiveAction);
                // The command runs through the active scene's Do rather than being applied
                // directly.
                sceneManager.GetActiveStudioScene().Do(command);
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Failed to add coil pro to the live actor clip.");
            }
        }

        #endregion
        #endregion

        /////////////////// [REGION] Wifi Reveiver handling
        #region Wifi Reveiver handling
        private void FaceCaptureReceiverOnDataProcessed(object sender, DataTransportResult<FaceFrame> faceFrame)
        {
            // The frame is passed by reference into the active scene's world; with no active scene
            // or no world, it is dropped.
            this.sceneManager.GetActiveIStudioScene()?.world?.TrySyncLiveInputFaceCaptureFrame(ref faceFrame.data);
        }

        private void WifiManagerOnDataProcessed(object sender, DataTransportResult<SensorHubFrame> sensorHubFrame)
        {
            // Sensor hub frames follow the same rule: no active scene or world means the frame is
            // ignored.
            this.sceneManager.GetActiveIStudioScene()?.world?.TrySyncLiveInputHubFrame(ref sensorHubFrame.data);
        }
        #endregion
    }
}
