/*
 * Extends the core studio runtime with the services that hang off an open scene and the signed-in
 * team: a command API server, a trigger-messages server, a SonyGolem input plugin, a listener for
 * face-capture device apps, incident tracking and a motion library. Opening a scene registers its
 * commands and hands its world to the plugin and trigger-messages server, and unloading detaches
 * them again. One ordered list of export-option validators checks options against the selected
 * team's entitlements, either resetting disallowed values or rejecting an export outright.
 * Connectivity changes resubscribe or unsubscribe the session, incidents and device-access events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary.Interfaces;
using EntitiesExporters.Export;
using static EntitiesExporters.FbxSdkWrapper;
using EntitiesRemote;
using EntityTypes.CommandApiTypes;
using InputDeviceSonyGolem.Receivers;
using InputDeviceSonyGolem.World;
using BeldaRel;
using BeldaRel.Interfaces;
using JalvorixTeams;
using JalvorixTeams.models;
using Serilog;
using StudioRuntimes.CommandAPI;
using StudioRuntimes.CommandAPI.Commands;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Managers;
using StudioRuntimes.JalvorixDevices;
using StudioRuntimes.TriggerMessages;
using TaskManagement;
using TaskManagement.Schedulers;
using RmpScene = JalvorixTeams.models.RmpScene;
using JalvorixComponents = Entities.Components;
using RmpProject = JalvorixTeams.models.RmpProject;
using AuthEnvironment = JalvorixTeams.models.auth.AuthEnvironment;
using SceneId = JalvorixTeams.models.ValueObjects.SceneId;
using TeamId = JalvorixTeams.models.ValueObjects.TeamId;
using ProjectId = JalvorixTeams.models.ValueObjects.ProjectId;
using UserId = JalvorixTeams.models.ValueObjects.UserId;
using Entities.Extensions;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Persistence.Notifications;
using Entities.Persistence.Statistics;
using Entities.Abstractions.Remote;

namespace StudioRuntimes
{
    /// <summary>
    /// Most members rely on state built by StudioRuntimeCore, such as session, teamAPI, loginAPI,
    /// the syncing objects and CommercialManager, so they assume the base constructor has run.
    /// </summary>
    public class StudioRuntime : StudioRuntimeCore
    {
        /// <summary>
        /// Port on which the remote device manager listens for device broadcasts; it is passed
        /// together with a null IPAddress.
        /// </summary>
        private const int DEVICE_BROADCAST_LISTENING_PORT = 55506;
        /// <summary>
        /// Folder name handed to the library asset downloader for motion library exports.
        /// </summary>
        private const string MOLIB_EXPORT_FOLDER = "MotionLibrary";

        private readonly LibraryAssetDownloader _libraryAssetDownloader;
        private readonly RemoteApiDeviceManager _remoteDeviceManager;
        private readonly IncidentManager _incidentManager;

        internal StudioRuntimes.CommandAPI.CommandAPIServer commandApiServer { get; }
        internal TriggerMessagesServer triggerMessages { get; }
        internal SonyGolemInputPlugin sonyGolemInputPlugin { get; }

        public readonly JalvorixUrls jalvorixUrls;

        public MotionLibraryManager motionLibraryManager { get; private set; }
        /// <summary>
        /// Exposes the base runtime's dashboardSyncing object under the scene downloader interface,
        /// so both names refer to the same instance.
        /// </summary>
        public ISceneAssetDownloader sceneAssetDownloader => dashboardSyncing;
        public ILibraryAssetDownloader libraryAssetDownloader => _libraryAssetDownloader;
        public IRemoteApiDeviceManager remoteDeviceManager => _remoteDeviceManager;
        public IIncidentManager incidentManager => _incidentManager;

        public ISyncFrameworkManager syncFrameworkManager { get; private set; }
        public ITaskScheduler exportClipScheduler { get; private set; }

        /// <summary>
        /// This is null unless teamAPI is a DeviceLimitTeamAPI, which is why every caller below
        /// checks it before use.
        /// </summary>
        public IDeviceLimitManager deviceLimitManager => (teamAPI as DeviceLimitTeamAPI)?.deviceLimitManager;

        /// <summary>
        /// Each validator pairs a predicate that is true when the options are allowed under the
        /// entitlements, a reset that writes the allowed value back, and a user-facing message.
        /// Both the reset path and the scheduling path walk this list in order. For example, CSV
        /// options under a plan without the Csv entry fail the first predicate, and the reset
        /// switches them to FBX.
        /// </summary>
        private readonly List<ExportOptionValidator> _exportOptionsValidators = new List<ExportOptionValidator>
        {
            new ExportOptionValidator((o, e) => o.Format == ExportFormats.FBX || o.Format switch
                {
                    ExportFormats.BVH => e.AccessExportFileFormats.Contains(AccessExportFileFormat.Bvh),
                    ExportFormats.CSV => e.AccessExportFileFormats.Contains(AccessExportFileFormat.Csv),
                    ExportFormats.C3D => e.AccessExportFileFormats.Contains(AccessExportFileFormat.C3d),
                    _ => false
                },
                options =>
                {
                    options.Format = ExportFormats.FBX;
                    return options;
                }, $"Only the <b>{ExportFormats.FBX.GetDescription()}</b> file format is available"),
            new ExportOptionValidator((o, e) => e.AccessExportSkeletonPresetOverrides || o.SkeletonPreset != ExportSkeletonPreset.Custom,
                o =>
                {
                    o.SkeletonPreset = ExportSkeletonPreset.Default;
                    return o;
                }, "Skeleton preset overrides are not available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || o.FbxFileFormat == FBXFileFormat.Binary,
                o =>
                {
                    o.FbxFileFormat = FBXFileFormat.Binary;
                    return o;
                }, $"Only the <b>{FBXFileFormat.Binary.GetDescription()}</b> FBX file format is available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || o.FbxFileVersion == FBXFileVersion.FBX202000,
                o =>
                {
                    o.FbxFileVersion = FBXFileVersion.FBX202000;
                    return o;
                }, $"Only the <b>{FBXFileVersion.FBX202000}</b> FBX file version is available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || Math.Abs(o.Framerate - 30d) < double.Epsilon,
                o =>
                {
                    o.Framerate = 30d;
                    return o;
                }, $"Only <b>{30d:F0} fps</b> is available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || o.ExportReferencePose == true,
                o =>
                {
                    o.ExportReferencePose = true;
                    return o;
                }, "Only <b>Export reference pose</b> set to ON is available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || o.ExtractRootMotion == false,
                o =>
                {
                    o.ExtractRootMotion = false;
                    return o;
                }, "Only <b>Extract root motion</b> set to OFF is available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || o.StartAnimationAtTimeZero == true,
                o =>
                {
                    o.StartAnimationAtTimeZero = true;
                    return o;
                }, "Only <b>Use Clip start time as time zero</b> set to ON is available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || o.ExportInbetweenShapes == false,
                o =>
                {
                    o.ExportInbetweenShapes = false;
                    return o;
                }, "Only <b>Inbetween Blendshapes</b> set to OFF is available"),
            new ExportOptionValidator((o, e) => e.AccessExportAdvancedOptions || o.UseConstKeyReducer == true,
                o =>
                {
                    o.UseConstKeyReducer = true;
                    return o;
                }, "Only <b>Constant Key Reducer</b> set to ON is available"),
        };

        /// <summary>
        /// The face-device handlers are attached before StartListening, so no connection event can
        /// arrive before they are in place. Incidents are subscribed here only when the machine is
        /// online at construction time; otherwise the connectivity handler subscribes them once
        /// internet returns.
        /// </summary>
        internal StudioRuntime(ILogger logger, AuthEnvironment environment, string persistentPath,
            IWiFiManager wifiManager = null, IUSBManager usbManager = null,
            IInternetConnectivityManager internetConnectivityManager = null, IErrorReporter errorReporter = null)
            : base(logger, environment, persistentPath, wifiManager, usbManager, internetConnectivityManager, errorReporter)
        {
            commandApiServer = new CommandAPIServer();
            triggerMessages = new TriggerMessagesServer(logger);
            sonyGolemInputPlugin = new SonyGolemInputPlugin(logger);

            // The remote device manager raises the connect and disconnect events that are
            // forwarded to the face capture receiver.
            _remoteDeviceManager = new RemoteApiDeviceManager(logger, DEVICE_BROADCAST_LISTENING_PORT, (IPAddress)null);
            _remoteDeviceManager.onDeviceConnected += OnFaceDeviceAppConnected;
            _remoteDeviceManager.onDeviceDisconnected += OnFaceDeviceAppDisconnected;
            _remoteDeviceManager.StartListening();

            jalvorixUrls = new JalvorixUrls(environment);

            // Subscribed before the initial incident check, so a later change of connectivity is
            // handled by the handler near the end of this class.
            ConnectivityManager.onInternetConnectivityChanged += ConnectivityManager_onInternetConnectivityChanged;

            _libraryAssetDownloader = new LibraryAssetDownloader(session, tempPersistence, MOLIB_EXPORT_FOLDER);

            _incidentManager = new IncidentManager(logger, environment);
            if (ConnectivityManager.hasInternetConnectivity)
            {
                _incidentManager.SubscribeToIncidents();
            }

            exportClipScheduler = new QueueTaskScheduler(logger, false, 0);
        }

        /// <summary>
        /// Forwards the device-app connection to the FaceCaptureReceiver held by the base runtime's
        /// receiversManager.
        /// </summary>
        private void OnFaceDeviceAppConnected(object sender, DeviceConnectionUpdateArgs args)
        {
            receiversManager.FaceCaptureReceiver.OnFaceDeviceAppConnected(args);
        }

        private void OnFaceDeviceAppDisconnected(object sender, DeviceConnectionUpdateArgs args)
        {
            receiversManager.FaceCaptureReceiver.OnFaceDeviceAppDisconnected(args);
        }

        /// <summary>
        /// Idempotent: once a manager exists, later calls return early and ignore their logger and
        /// environment. The environment defaults to Production regardless of the one given to the
        /// constructor.
        /// </summary>
        public void InitializeMotionLibrary(ILogger logger, AuthEnvironment environment = AuthEnvironment.Production)
        {
            if (motionLibraryManager != null) return;

            motionLibraryManager = new MotionLibraryManager(logger, session, libraryAssetDownloader, environment);
        }

        /// <summary>
        /// The null guard also ensures the project and scene change handlers are attached only
        /// once.
        /// </summary>
        public void InitializeSyncFrameworkManager()
        {
            if (syncFrameworkManager != null) return;

            syncFrameworkManager = new SyncFrameworkManager(Logger,
                teamSyncing, dashboardSyncing, sceneSyncing,
                ConnectivityManager, loginAPI, teamAPI);

            session.notifier.onProjectChanged += Notifier_onProjectChanged;
            session.notifier.onSceneChanged += Notifier_onSceneChanged;
        }

        /// <summary>
        /// The current device is revoked first, running on the thread pool while this thread blocks
        /// until it finishes; a revoke failure is only logged as a warning, so disposal carries on.
        /// The base runtime is then disposed before this class tears down its own listeners,
        /// servers and managers.
        /// </summary>
        public override void Dispose()
        {
            if (deviceLimitManager != null)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await deviceLimitManager.RevokeCurrentDevice(teamAPI.selectedTeamId);
                    }
                    catch (Exception e)
                    {
                        Logger.Warning(e, "Failed to revoke device.");
                    }
                }).GetAwaiter().GetResult();
            }

            base.Dispose();
            _remoteDeviceManager.StopListening();
            _remoteDeviceManager.onDeviceConnected -= OnFaceDeviceAppConnected;
            _remoteDeviceManager.onDeviceDisconnected -= OnFaceDeviceAppDisconnected;
            commandApiServer.Dispose();
            triggerMessages.Dispose();
            // The plugin's world and statistics are cleared before the plugin itself is disposed.
            sonyGolemInputPlugin.SetWorld((WorldBase)null, (LiveDataStatisticsManager)null);
            sonyGolemInputPlugin.Dispose();

            ConnectivityManager.onInternetConnectivityChanged -= ConnectivityManager_onInternetConnectivityChanged;
            ConnectivityManager.Dispose();
            remoteDeviceManager.StopListening();
            CommercialManager.Dispose();
            _incidentManager.Dispose();
            // The motion library manager is null if InitializeMotionLibrary was never called. The
            // library downloader is disposed only if it implements IDisposable, while the export
            // scheduler is cast directly and so must implement it.
            motionLibraryManager?.Dispose();
            (libraryAssetDownloader as IDisposable)?.Dispose();
            ((IDisposable)exportClipScheduler).Dispose();
        }

        /// <summary>
        /// The base logout runs first and the device revoke second, so the revoke is skipped if the
        /// base throws. Unlike Dispose, any exception from either step is caught and logged as an
        /// error, so this method never throws.
        /// </summary>
        protected override void OnUserLogout()
        {
            try
            {
                base.OnUserLogout();

                if (deviceLimitManager != null)
                {
                    Task.Run(async () => { await deviceLimitManager.RevokeCurrentDevice(teamAPI.selectedTeamId); }).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to log out user.");
            }
        }

        /// <summary>
        /// A remote scene change requests a sync for that team, project and scene; nothing happens
        /// when dashboardSyncing is null.
        /// </summary>
        private void Notifier_onSceneChanged(object sender, RmpScene e)
        {
            Logger.Information("Remote scene:{sceneName} changed. Requesting sync.", e.name);
            dashboardSyncing?.RequestSync(e.team_id, e.project_id, e.scene_id, false);
        }

        /// <summary>
        /// A project change requests a sync scoped to team and project only.
        /// </summary>
        private void Notifier_onProjectChanged(object sender, RmpProject e)
        {
            Logger.Information("Remote project:{sceneName} changed. Requesting sync.", e.name);
            dashboardSyncing?.RequestSync(e.team_id, e.project_id);
        }

        /// <summary>
        /// Each failing validator's reset result is assigned back through the ref parameter, so
        /// later validators see the earlier changes and the caller ends up with the final instance.
        /// For example, CSV at 60 fps on a plan with neither the Csv entry nor advanced options
        /// comes back as FBX at 30 fps.
        /// </summary>
        public void ResetExportOptionsToActiveTeamEntitlementsDefaults(ref ExportOptions options)
        {
            var entitlements = CommercialManager.GetSelectedTeamEntitlementsOrDefault();

            foreach (var exportOptionsValidator in _exportOptionsValidators)
            {
                if (!exportOptionsValidator.Validate(options, entitlements))
                {
                    options = exportOptionsValidator.ResetValue(options);
                }
            }
        }

        /// <summary>
        /// Unlike the reset method, this one rejects: the first failing validator in list order
        /// supplies the message, a plan-suffix is appended, and EntitlementAccessViolationException
        /// is thrown before any persistence is created.
        /// </summary>
        public async Task ScheduleExportTask(IStudioScene studioScene, ExportTask task, Progress<float> progressor,
            CancellationTokenSource cancellationTokenSource,
            Action onTaskInitiated = null, Action onTaskCompleted = null, Action onTaskCancelled = null, Action<Exception> onExceptionThrown = null)
        {
            var entitlements = CommercialManager.GetSelectedTeamEntitlementsOrDefault();

            var notAllowedMessage = _exportOptionsValidators
                .Where(x => !x.Validate(task.Options, entitlements))
                .Select(x => x.Message).FirstOrDefault();

            // A failing validator whose message is null or whitespace does not cause a rejection
            // here.
            if (!string.IsNullOrWhiteSpace(notAllowedMessage))
            {
                throw new EntitlementAccessViolationException(notAllowedMessage + " on active team's subscription plan.");
            }

            IScenePersistence persistence = await ScenePersistenceFactory.Create(studioScene.teamId, studioScene.projectId, studioScene.sceneId);

            // A null task from the scene is treated as a cancellation: onTaskCancelled is invoked
            // directly and the scheduler is never involved.
            ITask exportClipTask = studioScene.ScheduleExportTask(persistence, localTextureLibrary, task);
            if (exportClipTask == null)
            {
                onTaskCancelled?.Invoke();
                return;
            }

            // Otherwise the task and all callbacks go to the export scheduler, which reports
            // progress and handles cancellation.
            exportClipScheduler.ScheduleTask(exportClipTask, progressor, cancellationTokenSource,
                onTaskInitiated, onTaskCompleted, onTaskCancelled, onExceptionThrown);
        }

        /// <summary>
        /// When the component has a paired body capture, its device must resolve to a Jalvorix
        /// device whose WiFi device is an ISmartsuitProDevice, or an InvalidCastException is
        /// thrown. Its KalmanReset is awaited before the calibration command runs. Without a
        /// pairing, the calibration command still runs.
        /// </summary>
        public async Task CalibrateActor(IStudioCommandStack studioScene, JalvorixComponents.NewtonComponent newtonComponent,
            CommandAPICalibrationInput calibrationInput)
        {
            if (newtonComponent.TryGetPairedBodyCapture(out var bodyCapture, true, true))
            {
                if (!JalvorixDeviceManager.TryGetJalvorixDevice(bodyCapture.device, out var jalvorixDevice) ||
                    !(jalvorixDevice.WiFiDevice is ISmartsuitProDevice smartsuit))
                {
                    throw new InvalidCastException(
                        $"Could not find {typeof(IJalvorixDevice)} with device ID {bodyCapture.device.DeviceID} and of type {typeof(ISmartsuitProDevice)}");
                }

                await smartsuit.KalmanReset();
            }

            studioScene.Do(new EntitiesUserFunctions.Commands.CalibrationCommand(newtonComponent, calibrationInput), true);
        }

        /// <summary>
        /// Device-access events are subscribed before the base login steps run.
        /// </summary>
        protected override async Task OnLoginSuccess()
        {
            deviceLimitManager?.SubscribeToDeviceAccessEvents();
            await base.OnLoginSuccess();
        }

        /// <summary>
        /// Commands, the SonyGolem world and the trigger-message world are bound only after the
        /// base open succeeds, so an exception from the base leaves none of them registered.
        /// </summary>
        public override async Task<StudioScene> OpenScene(TeamId teamId, ProjectId projectId, SceneId sceneId,
            StudioRuntimeTask progressor = null, bool sync = true, bool asNewScene = false)
        {
            Logger.Information($"Opening scene {sceneId} in project {projectId}");
            var scene = await base.OpenScene(teamId, projectId, sceneId, progressor, sync, asNewScene);
            AddSceneCommands(teamId, scene);
            AddSceneToSonyGolem(scene);
            SetSceneToTriggerMessages(scene);
            return scene;
        }

        /// <summary>
        /// Commands are removed only when the base reports a successful unload, but the SonyGolem
        /// plugin and trigger messages are detached in either case.
        /// </summary>
        public override bool UnloadScene(SceneId sceneId)
        {
            var result = base.UnloadScene(sceneId);
            if (result)
            {
                RemoveSceneCommands();
            }

            RemoveSceneFromSonyGolem();
            RemoveSceneFromTriggerMessages();
            return result;
        }

        /// <summary>
        /// When online, the source scene is synced first and its EnqueuedTask awaited, so the local
        /// copy is current before copying. When offline, the scene must already be available
        /// offline, or an InvalidOperationException is thrown. Both paths then copy through
        /// dashboardAPI under persistentPath.
        /// </summary>
        public async Task<RmpScene> CopyScene(RmpScene sourceScene, string sceneName, TeamId toTeamId,
            ProjectId toProjectId, UserId toCreatedByUserId)
        {
            if (ConnectivityManager.hasInternetConnectivity)
            {
                var sceneAPI = new SceneAPI(Logger, sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id,
                    await ScenePersistenceFactory.Create(sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id),
                    localTextureLibrary);

                await sceneSyncing.RequestSync(sceneAPI, sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id,
                    true, false, null).EnqueuedTask;
            }
            else if (!await dashboardAPI.IsSceneAvailableOffline(ScenePersistenceFactory, sourceScene))
            {
                throw new InvalidOperationException("Scene data is not available offline to copy");
            }

            return await dashboardAPI.CopyScene(persistentPath, sourceScene, sceneName, toTeamId, toProjectId, toCreatedByUserId);
        }

        public async Task<bool> IsSceneAvailableOffline(RmpScene scene)
        {
            return await dashboardAPI.IsSceneAvailableOffline(ScenePersistenceFactory, scene);
        }

        /// <summary>
        /// The first four commands are registered as they are, and the other five are wrapped so
        /// they require the advanced command entitlement. RemoveSceneCommands must list the same
        /// nine names.
        /// </summary>
        private void AddSceneCommands(TeamId teamId, StudioScene scene)
        {
            commandApiServer.AddCommand("calibrate", new CalibrateCommand(scene));
            commandApiServer.AddCommand("recording/stop", new StopRecordingCommand(scene));
            commandApiServer.AddCommand("recording/start", new StartRecordingCommand(scene));
            commandApiServer.AddCommand("playback", new PlaybackCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "info", new InfoCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "tracker", new TrackerCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "resetactor", new ResetActorCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "pose", new PoseCommand(scene));
            AddEntitlementAPICommand(commandApiServer, "livestream", new LiveStreamCommand(scene));
        }

        /// <summary>
        /// The entitlement check is passed as a function, so the wrapper can read the selected
        /// team's current entitlements each time it calls it rather than only once at registration.
        /// </summary>
        private void AddEntitlementAPICommand(CommandAPIServer server, string commandName, CommandAPIGenericCommand advancedCommand)
        {
            server.AddCommand(commandName, new EnforceEntitlementsCommandWrapper(commandName, advancedCommand,
                () => CommercialManager.GetSelectedTeamEntitlementsOrDefault().AccessCommandApiAdvancedCommands,
                NotificationSystem.notifier));
        }

        private void RemoveSceneCommands()
        {
            commandApiServer.RemoveCommand("calibrate");
            commandApiServer.RemoveCommand("recording/stop");
            commandApiServer.RemoveCommand("recording/start");
            commandApiServer.RemoveCommand("info");
            commandApiServer.RemoveCommand("tracker");
            commandApiServer.RemoveCommand("resetactor");
            commandApiServer.RemoveCommand("pose");
            commandApiServer.RemoveCommand("playback");
            commandApiServer.RemoveCommand("livestream");
        }

        /// <summary>
        /// The scene's world is cast to WorldBase, so it must derive from that type.
        /// </summary>
        private void AddSceneToSonyGolem(StudioScene scene)
        {
            sonyGolemInputPlugin.SetWorld((WorldBase)scene.world, scene.liveStatistics);
        }

        private void RemoveSceneFromSonyGolem()
        {
            sonyGolemInputPlugin.SetWorld((WorldBase)null, (LiveDataStatisticsManager)null);
        }

        public string GetJalvorixIdUrl()
        {
            return jalvorixUrls.GetJalvorixIdUrl();
        }

        public string GetJalvorixUserSettingsUrl()
        {
            return jalvorixUrls.GetJalvorixSettingsUrl();
        }

        public string GetCreateTeamUrl()
        {
            return jalvorixUrls.GetCreateTeamUrl();
        }

        public string GetCurrentTeamSettingsUrl()
        {
            return jalvorixUrls.GetTeamUrl(GetCurrentTeamIndex());
        }

        public string GetCurrentTeamAdminUrl()
        {
            return jalvorixUrls.GetTeamAdminDashboardUrl(GetCurrentTeamIndex());
        }

        /// <summary>
        /// This is the position of the selected team in rootData.teams. FindIndex gives -1 when no
        /// team matches, and that value is passed to the URL builders unchanged.
        /// </summary>
        private int GetCurrentTeamIndex()
        {
            return teamAPI.rootData.teams.FindIndex(x => x.team_id == teamAPI.selectedTeamId);
        }

        public void StartCommandApi(string apiKey, int port)
        {
            commandApiServer.Start(apiKey, port, "");
        }

        public void StopCommandApi()
        {
            commandApiServer.Stop();
        }

        /// <summary>
        /// Without the trigger-messages entitlement, this stops the server instead of starting it.
        /// For example, on a plan lacking AccessRecordingTriggerMessages, a call with sendMessages
        /// true still ends with trigger messages stopped.
        /// </summary>
        public void StartTriggerMessages(bool sendMessages, bool receiveMessages, int port)
        {
            if (!CommercialManager.GetSelectedTeamEntitlementsOrDefault().AccessRecordingTriggerMessages)
            {
                triggerMessages.StopTriggerMessages();
                return;
            }

            triggerMessages.UpdateTriggerMessagesData(sendMessages, receiveMessages, port);
        }

        public void StopTriggerMessages()
        {
            triggerMessages.StopTriggerMessages();
        }

        /// <summary>
        /// The scene's recording start and stop methods are handed over, so incoming trigger
        /// messages can control recording.
        /// </summary>
        private void SetSceneToTriggerMessages(StudioScene scene)
        {
            triggerMessages.SetWorld(scene.world, scene.InvokeStartRecording, scene.InvokeStopRecording);
        }

        private void RemoveSceneFromTriggerMessages()
        {
            triggerMessages.SetWorld(null, null, null);
        }

        /// <summary>
        /// The same port, 12351 by default, is given both when the receiver is added and when it
        /// starts listening, and the result of StartListening is returned.
        /// </summary>
        public async Task<bool> StartNewSonyGolemReceiver(int port = 12351)
        {
            SonyGolemReceiver receiver = sonyGolemInputPlugin.AddANewReceiver(port, "mocopi");
            return await receiver.StartListening(port);
        }

        public void StopAllSonyGolemReceivers()
        {
            sonyGolemInputPlugin.ClearAllReceivers();
        }

        /// <summary>
        /// This is an async void event handler, so a failure is logged here and not rethrown, as
        /// nothing could observe it. It does nothing while signed out or when no team is selected.
        /// </summary>
        private async void ConnectivityManager_onInternetConnectivityChanged(object sender, bool hasInternet)
        {
            if (!loginAPI.isSignedIn)
            {
                return;
            }

            if (teamAPI.selectedTeamId == null)
            {
                return;
            }

            try
            {
                // Online steps run in order: refresh-token sign-in, then the session update,
                // subscriptions, incidents, sample scenes, a full sync and promo tiles. A failure
                // at any step skips the rest and is logged below.
                if (hasInternet)
                {
                    await loginAPI.SignInWithRefreshToken();
                    session.SetUserSession(loginAPI.userSession);
                    await session.SubscribeAll(teamAPI.selectedTeamId);
                    _incidentManager.SubscribeToIncidents();
                    await TryLoadSampleScenesIfNotLoaded();
                    await Sync(teamAPI.selectedTeamId, true, null);
                    await InfoManager.TryLoadPromoTiles(teamAPI.selectedTeamId);
                }
                else
                {
                    // Offline, the session, incident and device-access subscriptions are dropped,
                    // so no remote events are expected until connectivity returns.
                    session.UnsubscribeAll();
                    _incidentManager.UnsubscribeToIncidents();
                    deviceLimitManager?.UnsubscribeToDeviceAccessEvents();
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to process ConnectivityChanged event for: {hasInternet}", hasInternet);
            }
        }

        /// <summary>
        /// Holds one entitlement rule for export options. The predicate and reset function are
        /// required, while the message may be null.
        /// </summary>
        internal class ExportOptionValidator
        {
            private readonly Func<ExportOptions, IPlanEntitlements, bool> _validatorFunc;
            private readonly Func<ExportOptions, ExportOptions> _resetValueFunc;
            public string Message { get; }

            public ExportOptionValidator(Func<ExportOptions, IPlanEntitlements, bool> validatorFunc,
                Func<ExportOptions, ExportOptions> resetValueFunc, string message)
            {
                _validatorFunc = validatorFunc ?? throw new ArgumentNullException(nameof(validatorFunc));
                _resetValueFunc = resetValueFunc ?? throw new ArgumentNullException(nameof(resetValueFunc));
                Message = message;
            }

            /// <summary>
            /// True means the options are allowed under the given entitlements.
            /// </summary>
            public bool Validate(ExportOptions options, IPlanEntitlements entitlements)
            {
                return _validatorFunc.Invoke(options, entitlements);
            }

            /// <summary>
            /// Returns whatever the reset function produces; callers must use the returned options
            /// rather than assume the argument was changed in place.
            /// </summary>
            public ExportOptions ResetValue(ExportOptions options)
            {
                return _resetValueFunc.Invoke(options);
            }
        }
    }
}
