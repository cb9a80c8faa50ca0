/*
 * Builds and wires studio runtime objects in six configurations, from dummy login with purely
 * local SQLite storage to backend login with team, dashboard and scene syncing. Every method
 * follows the same order: construct the core or runtime, call InitializeLoginManager, call
 * InitializeAPIs with a team API, a dashboard API and a scene persistence factory, then optionally
 * InitializeTeamSyncing and InitializeSyncing. Values such as session, teamAPI, loginAPI,
 * sceneManager and localTextureLibrary are read from the object after construction, and lambdas
 * read them again each time they run. Local data lives in SQLite files keyed by team, or by team,
 * project and scene, under a root path. The remote side is either backend persistence bound to the
 * session or SQLite under a second directory.
 */
using Serilog;
using DeviceLibrary.Interfaces;
using JalvorixTeams.models.auth;
using Entities.Connection;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.Login;
using StudioRuntimes.Login.Persistence;
using StudioRuntimes.Syncing;
using StudioRuntimes.FileAPI.Dashboard.Persistence;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene.Persistence;
using System;
using System.IO;
using System.Threading.Tasks;
using StudioRuntimes.Managers;

namespace StudioRuntimes
{
    /// <summary>
    /// Stateless apart from the cached MAC address, so each call returns an independent runtime
    /// whose parts share only the logger and paths passed in.
    /// </summary>
    public static class StudioRuntimeFactory
    {
        /// <summary>
        /// Computed once, when the class is first used, and shared by every DeviceLimitManager
        /// these methods create; an exception thrown here surfaces as a TypeInitializationException
        /// on any use of the factory.
        /// </summary>
        private static readonly string s_mostReliableMacAddress = NetworkHelper.GetMostReliableMAC();

        /// <summary>
        /// Wires a core with dummy login and dummy team storage, SQLite dashboards and scenes under
        /// persistentPath, and no team, dashboard or scene syncing initialized.
        /// </summary>
        public static StudioRuntimeCore CreateDummyLoginDummyTeamNoSync(
            ILogger logger,
            AuthEnvironment environment,
            string persistentPath,
            IWiFiManager wifiManager,
            IUSBManager usbManager)
        {
            // The same environment is handed to the core here, but the dummy login below never
            // receives it.
            var core = new StudioRuntimeCore(
                logger,
                environment,
                persistentPath,
                wifiManager,
                usbManager);

            // Login is initialized before the APIs in every method of this class, and later steps
            // read members from the object after this call.
            core.InitializeLoginManager(new DummyLoginAPI());

            ITeamPersistence teamPersistence = new DummyTeamPersistence();

            // Each invocation opens SQLite dashboard storage for one team under persistentPath, so
            // two teams get separate stores under the same root.
            var localDashboardPersistenceFactory =
                new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) =>
                    SQLiteDashboardPersistence.Create(persistentPath, teamId)
                );

            // Keyed by team, project and scene; the factory itself is handed on rather than an
            // opened store, so each scene's database is created only when that scene is requested.
            var localScenePersistenceFactory =
                new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) =>
                    SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId)
                );

            // The third argument is the factory, not a persistence instance, which is why scene
            // storage is opened lazily per scene.
            core.InitializeAPIs(
                new TeamAPI(logger, teamPersistence),
                new DashboardAPI(
                    logger,
                    localDashboardPersistenceFactory
                ),
                localScenePersistenceFactory
            );

            // Disables automatic loading of user data after login; the core's default for this
            // flag is left for other callers.
            core.autoLoadUserDataOnLogin = false;

            return core;
        }

        /// <summary>
        /// Real login and team storage under persistentPath, with scene syncing against SQLite
        /// databases under virtualServerPath and dashboard syncing against the backend through
        /// core.session.
        /// </summary>
        public static StudioRuntimeCore CreateRuntimeCoreWithSync(
            ILogger logger,
            AuthEnvironment environment,
            string persistentPath,
            string virtualServerPath,
            IWiFiManager wifiManager,
            IUSBManager usbManager
        )
        {
            var core = new StudioRuntimeCore(
                logger,
                environment,
                persistentPath,
                wifiManager,
                usbManager);

            // LoginAPI receives its own LocalTeamPersistence, distinct from the instance created
            // just below, though both read the same persistentPath.
            core.InitializeLoginManager(
                new LoginAPI(
                    logger,
                    environment,
                    new LoginPersistence(persistentPath),
                    new LocalTeamPersistence(persistentPath),
                    core.ConnectivityManager)
            );

            // The local team store that backs core.teamAPI once InitializeAPIs runs; TeamSyncing
            // later pairs it with the online store.
            ITeamPersistence teamPersistence = new LocalTeamPersistence(persistentPath);

            var localDashboardPersistenceFactory =
                new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) =>
                    SQLiteDashboardPersistence.Create(persistentPath, teamId)
                );

            var localScenePersistenceFactory =
                new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) =>
                    SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId)
                );

            core.InitializeAPIs(
                new TeamAPI(logger, teamPersistence),
                new DashboardAPI(
                    logger,
                    localDashboardPersistenceFactory
                ),
                localScenePersistenceFactory
            );

            // core.session is read once here and its reference is kept, unlike the dashboard
            // lambdas below, which read it each time they run.
            ITeamPersistence onlineTeamPersistence = new BackendTeamPersistence(core.session);
            ITeamAPI onlineTeamAPI = new TeamAPI(
                logger,
                onlineTeamPersistence
            );
            // Pairs the online team API with core.teamAPI, so this must follow InitializeAPIs; the
            // last argument is null where the backend variants pass ConnectivityManager.
            core.InitializeTeamSyncing(new TeamSyncing(
                logger,
                onlineTeamAPI,
                core.teamAPI,
                null
            ));

            // The first delegate builds the remote scene side from SQLite under virtualServerPath,
            // while localScenePersistenceFactory supplies the local side under persistentPath;
            // null fills the slot other variants give ConnectivityManager.
            var sceneSyncing = new SceneSyncing(
                logger,
                async (teamId, projectId, sceneId) => new SceneAPI(
                    logger,
                    teamId,
                    projectId,
                    sceneId,
                    await SQLiteScenePersistence.Create(virtualServerPath, teamId, projectId, sceneId),
                    core.localTextureLibrary),
                core.sceneManager,
                localScenePersistenceFactory,
                null,
                core.localTextureLibrary,
                core.CommercialManager
            );

            // Each call creates a new DashboardAPI whose persistence ignores teamId, so every team
            // maps to backend persistence built from whatever core.session holds at that moment.
            Func<IDashboardAPI> onlineDashboardFactory = () =>
                new DashboardAPI(
                    logger,
                    new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>(
                        (teamId) => Task.FromResult(new BackendDashboardPersistence(logger, core.session))
                    )
                );

            // The arguments follow a fixed order: scene syncing, online dashboard factory, local
            // dashboard factory, then a local SceneAPI factory that opens SQLite under
            // persistentPath for a given scene.
            core.InitializeSyncing(new DashboardSyncing(
                logger,
                sceneSyncing,
                onlineDashboardFactory,
                () => new DashboardAPI(logger, localDashboardPersistenceFactory),
                async (teamId, projectId, sceneId) => new SceneAPI(
                    logger,
                    teamId,
                    projectId,
                    sceneId,
                    await SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId),
                    core.localTextureLibrary
                ),
                null,
                core.CommercialManager
            ));

            // Since we have full environment, we don't care about that.
            core.autoLoadUserDataOnLogin = false;

            return core;
        }

        /// <summary>
        /// Dummy login and dummy team storage, with scene syncing between two local directories:
        /// studioPersistencePath holds the studio's databases and serverPersistencePath the remote
        /// copies.
        /// </summary>
        public static StudioRuntimeCore CreateDummyLoginDummyTeamAndLocalSyncing(
             ILogger logger,
             string studioPersistencePath,
             string serverPersistencePath,
             IWiFiManager wifiManager,
             IUSBManager usbManager
         )
        {
            // No environment is taken as a parameter, so the default AuthEnvironment value is
            // used.
            var core = new StudioRuntimeCore(
                logger,
                default(AuthEnvironment),
                studioPersistencePath,
                wifiManager,
                usbManager);

            // Uses the same dummy login as the no-sync variant, so core.session stays whatever
            // that dummy produces.
            core.InitializeLoginManager(new DummyLoginAPI());

            ITeamPersistence teamPersistence = new DummyTeamPersistence();

            var localDashboardPersistenceFactory =
                new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) =>
                    SQLiteDashboardPersistence.Create(studioPersistencePath, teamId)
                );

            var localScenePersistenceFactory =
                new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) =>
                    SQLiteScenePersistence.Create(studioPersistencePath, teamId, projectId, sceneId)
                );

            core.InitializeAPIs(
                new TeamAPI(logger, teamPersistence),
                new DashboardAPI(
                    logger,
                    localDashboardPersistenceFactory
                ),
                localScenePersistenceFactory
            );

            // The remote delegate points at serverPersistencePath and the persistence factory at
            // studioPersistencePath, so this setup syncs the studio databases against a second local
            // directory that acts as a server.
            var sceneSyncing = new SceneSyncing(
                logger,
                async (teamId, projectId, sceneId) => new SceneAPI(
                    logger,
                    teamId,
                    projectId,
                    sceneId,
                    await SQLiteScenePersistence.Create(serverPersistencePath, teamId, projectId, sceneId),
                    core.localTextureLibrary),
                core.sceneManager,
                new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) =>
                    SQLiteScenePersistence.Create(studioPersistencePath, teamId, projectId, sceneId)
                ),
                null,
                core.localTextureLibrary,
                core.CommercialManager
            );

            // Despite its name, this builds backend dashboard persistence from core.session and
            // fills the online-factory slot of DashboardSyncing, as the online factories do in the
            // other syncing variants.
            Func<IDashboardAPI> localDashboardFactory = () =>
                new DashboardAPI(
                    logger,
                    new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>(
                        (teamId) => Task.FromResult(new BackendDashboardPersistence(logger, core.session))
                    )
                );

            // The local dashboard factory and the local SceneAPI factory both point at
            // studioPersistencePath; only scenes use serverPersistencePath as the remote side.
            core.InitializeSyncing(new DashboardSyncing(
                logger,
                sceneSyncing,
                localDashboardFactory,
                () => new DashboardAPI(logger, localDashboardPersistenceFactory),
                async (teamId, projectId, sceneId) => new SceneAPI(
                    logger,
                    teamId,
                    projectId,
                    sceneId,
                    await SQLiteScenePersistence.Create(studioPersistencePath, teamId, projectId, sceneId),
                    core.localTextureLibrary
                ),
                null,
                core.CommercialManager
            ));

            // Disables automatic loading of user data after login, as in the other
            // StudioRuntimeCore variants.
            core.autoLoadUserDataOnLogin = false;

            return core;
        }

        /// <summary>
        /// Public entry point that rejects a null logger, logs a fixed message and forwards every
        /// other argument unchanged, nulls included, to CreateStudioRuntime_BackendWithSync.
        /// </summary>
        public static StudioRuntime CreateStudioRuntime(
            ILogger logger,
            AuthEnvironment environment,
            string persistentPath,
            IWiFiManager wifiManager = null,
            IUSBManager usbManager = null,
            IInternetConnectivityManager internetConnectivityManager = null,
            IErrorReporter errorReporter = null,
            IKeyValueStore keyValueStore = null)
        {
            // Only the logger is checked here; the remaining optional managers may be null and
            // pass straight through.
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            // Logged on every call, before any runtime object is created.
            logger.Information("NewSyncingFramework is enabled");
            return CreateStudioRuntime_BackendWithSync(logger, environment, persistentPath, wifiManager, usbManager, internetConnectivityManager, errorReporter, keyValueStore);
        }


        /// <summary>
        /// Full setup: backend login, device-limited team API, SQLite dashboards and scenes under
        /// persistentPath synced against backend persistence, and the sync framework manager
        /// started last.
        /// </summary>
        public static StudioRuntime CreateStudioRuntime_BackendWithSync(
            ILogger logger,
            AuthEnvironment environment,
            string persistentPath,
            IWiFiManager wifiManager = null,
            IUSBManager usbManager = null,
            IInternetConnectivityManager internetConnectivityManager = null,
            IErrorReporter errorReporter = null,
            IKeyValueStore keyValueStore = null)
        {
            // Passed to both LoginPersistence and both LocalTeamPersistence instances; the other
            // variants call the constructors without this argument.
            bool useLocalData = true;

            // errorReporter goes to the runtime, while keyValueStore is not given to it and is
            // used only by BackendTeamPersistence below.
            var runtime = new StudioRuntime(logger, environment, persistentPath, wifiManager, usbManager, internetConnectivityManager, errorReporter);

            runtime.InitializeLoginManager(
                new StudioLoginAPI(
                    logger,
                    environment,
                    new LoginPersistence(persistentPath, useLocalData),
                    new LocalTeamPersistence(persistentPath, useLocalData),
                    runtime.ConnectivityManager)
            );

            // Wrapped by DeviceLimitTeamAPI below rather than handed directly to a plain TeamAPI.
            ITeamPersistence teamPersitence = new LocalTeamPersistence(persistentPath, useLocalData);

            var localDashboardPersistenceFactory =
                new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) =>
                    SQLiteDashboardPersistence.Create(persistentPath, teamId)
                );

            var localScenePersistenceFactory =
                new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) =>
                    SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId)
                );

            // DeviceLimitManager takes the session and the cached MAC address; runtime.loginAPI is
            // read here, after InitializeLoginManager has run.
            runtime.InitializeAPIs(
                new DeviceLimitTeamAPI(
                    logger,
                    teamPersitence,
                    new DeviceLimitManager(runtime.session, s_mostReliableMacAddress),
                    runtime.loginAPI,
                    runtime.ConnectivityManager
                ),
                new DashboardAPI(
                    logger,
                    localDashboardPersistenceFactory
                ),
                localScenePersistenceFactory
            );

            // The only place keyValueStore is used; it may still be null if the caller omitted it.
            ITeamPersistence onlineTeamPersistence = new BackendTeamPersistence(runtime.session, keyValueStore);
            ITeamAPI onlineTeamAPI = new TeamAPI(
                logger,
                onlineTeamPersistence
            );
            // Pairs the online team API with runtime.teamAPI, the DeviceLimitTeamAPI installed
            // just above, so this call must follow InitializeAPIs.
            runtime.InitializeTeamSyncing(new TeamSyncing(
                logger,
                onlineTeamAPI,
                runtime.teamAPI,
                runtime.ConnectivityManager
            ));

            // The remote scene side is built synchronously and wrapped in Task.FromResult; each
            // call constructs a new BackendScenePersistence for that scene from the session and
            // texture library.
            var sceneSyncing = new SceneSyncing(
                logger,
                (teamId, projectId, sceneId) =>
                    Task.FromResult(new SceneAPI(logger,
                        teamId,
                        projectId,
                        sceneId,
                        new BackendScenePersistence(
                            runtime.session,
                            teamId,
                            projectId,
                            sceneId,
                            runtime.localTextureLibrary,
                            logger),
                        runtime.localTextureLibrary)
                    ),
                runtime.sceneManager,
                localScenePersistenceFactory,
                runtime.ConnectivityManager,
                runtime.localTextureLibrary,
                runtime.CommercialManager
            );

            // A new backend-backed DashboardAPI per call; teamId is ignored and runtime.session is
            // read when the persistence delegate runs.
            Func<IDashboardAPI> onlineDashboardFactory = () =>
                new DashboardAPI(
                    logger,
                    new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>(
                        (teamId) => Task.FromResult(new BackendDashboardPersistence(logger, runtime.session))
                    )
                );

            // Same argument order as the other DashboardSyncing calls, with ConnectivityManager
            // passed where the core variants pass null.
            runtime.InitializeSyncing(new DashboardSyncing(
                logger,
                sceneSyncing,
                onlineDashboardFactory,
                () => new DashboardAPI(logger, localDashboardPersistenceFactory),
                async (teamId, projectId, sceneId) => new SceneAPI(
                    logger,
                    teamId,
                    projectId,
                    sceneId,
                    await SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId),
                    runtime.localTextureLibrary
                ),
                runtime.ConnectivityManager,
                runtime.CommercialManager
            ));

            // Called after both syncing objects are initialized; only this variant calls it.
            runtime.InitializeSyncFrameworkManager();

            return runtime;
        }


        /// <summary>
        /// Backend login and device-limited team API with no local dashboard or scene storage:
        /// dashboards and scenes read and write the backend directly, and only team syncing is
        /// initialized.
        /// </summary>
        public static StudioRuntime CreateStudioRuntime_BackendNoSync(
            ILogger logger,
            AuthEnvironment environment,
            string persistentPath)
        {
            // All four optional managers are null, and no useLocalData flag is passed to the
            // persistence constructors below.
            var runtime = new StudioRuntime(logger, environment, persistentPath, null, null, null, null);

            runtime.InitializeLoginManager(
                new StudioLoginAPI(
                    logger,
                    environment,
                    new LoginPersistence(persistentPath),
                    new LocalTeamPersistence(persistentPath),
                    runtime.ConnectivityManager)
            );

            ITeamPersistence teamPersitence = new LocalTeamPersistence(persistentPath);

            // The dashboard and scene factories here return backend persistence, so InitializeAPIs
            // receives no SQLite storage in this variant.
            runtime.InitializeAPIs(
                new DeviceLimitTeamAPI(
                    logger,
                    teamPersitence,
                    new DeviceLimitManager(runtime.session, s_mostReliableMacAddress),
                    runtime.loginAPI,
                    runtime.ConnectivityManager
                ),
                new DashboardAPI(
                    logger,
                    new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>(
                        (teamId) => Task.FromResult(new BackendDashboardPersistence(logger, runtime.session))
                    )
                ),
                new DelegateScenePersistenceFactory<BackendScenePersistence>(
                    (teamId, projectId, sceneId) => Task.FromResult(
                            new BackendScenePersistence(runtime.session, teamId, projectId, sceneId, runtime.localTextureLibrary, logger)
                        )
                    )
            );

            ITeamPersistence onlineTeamPersistence = new BackendTeamPersistence(runtime.session);
            ITeamAPI onlineTeamAPI = new TeamAPI(
                logger,
                onlineTeamPersistence
            );
            // Team syncing is the only syncing set up; InitializeSyncing and
            // InitializeSyncFrameworkManager are not called.
            runtime.InitializeTeamSyncing(new TeamSyncing(
                logger,
                onlineTeamAPI,
                runtime.teamAPI,
                runtime.ConnectivityManager));

            return runtime;
        }

        /// <summary>
        /// Like the backend-with-sync setup, but scenes sync against SQLite under a VirtualServer
        /// subdirectory of persistentPath while dashboards still sync against the backend.
        /// </summary>
        public static StudioRuntime CreateStudioRuntime_WithVirtualServer(
            ILogger logger,
            AuthEnvironment environment,
            string persistentPath)
        {
            // All four optional managers are null here, as in the no-sync variant.
            var runtime = new StudioRuntime(logger, environment, persistentPath, null, null, null, null);

            runtime.InitializeLoginManager(
                new StudioLoginAPI(
                    logger,
                    environment,
                    new LoginPersistence(persistentPath),
                    new LocalTeamPersistence(persistentPath),
                    runtime.ConnectivityManager)
            );

            ITeamPersistence teamPersitence = new LocalTeamPersistence(persistentPath);

            var localDashboardPersistenceFactory =
                new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) =>
                    SQLiteDashboardPersistence.Create(persistentPath, teamId)
                );

            var localScenePersistenceFactory =
                new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) =>
                    SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId)
                );

            runtime.InitializeAPIs(
                new DeviceLimitTeamAPI(
                    logger,
                    teamPersitence,
                    new DeviceLimitManager(runtime.session, s_mostReliableMacAddress),
                    runtime.loginAPI,
                    runtime.ConnectivityManager
                ),
                new DashboardAPI(
                    logger,
                    localDashboardPersistenceFactory
                ),
                localScenePersistenceFactory
            );

            ITeamPersistence onlineTeamPersistence = new BackendTeamPersistence(runtime.session);
            ITeamAPI onlineTeamAPI = new TeamAPI(
                logger,
                onlineTeamPersistence
            );
            runtime.InitializeTeamSyncing(new TeamSyncing(
                logger,
                onlineTeamAPI,
                runtime.teamAPI,
                runtime.ConnectivityManager));

            // For persistentPath "/data", remote scene databases are created under
            // "/data/VirtualServer" while local ones stay directly under "/data", keeping the two
            // sides in separate files.
            var sceneSyncing = new SceneSyncing(
                logger,
                async (teamId, projectId, sceneId) => new SceneAPI(
                    logger,
                    teamId,
                    projectId,
                    sceneId,
                    await SQLiteScenePersistence.Create(
                        Path.Combine(persistentPath, "VirtualServer"),
                        teamId,
                        projectId,
                        sceneId),
                    runtime.localTextureLibrary),
                runtime.sceneManager,
                localScenePersistenceFactory,
                runtime.ConnectivityManager,
                runtime.localTextureLibrary,
                runtime.CommercialManager
            );

            // Dashboards still use backend persistence from runtime.session; only scenes use the
            // virtual server directory.
            Func<IDashboardAPI> onlineDashboardFactory = () =>
                new DashboardAPI(
                    logger,
                    new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>(
                        (teamId) => Task.FromResult(new BackendDashboardPersistence(logger, runtime.session))
                    )
                );

            // Unlike CreateStudioRuntime_BackendWithSync, this ends without
            // InitializeSyncFrameworkManager.
            runtime.InitializeSyncing(new DashboardSyncing(
                logger,
                sceneSyncing,
                onlineDashboardFactory,
                () => new DashboardAPI(logger, localDashboardPersistenceFactory),
                async (teamId, projectId, sceneId) => new SceneAPI(
                    logger,
                    teamId,
                    projectId,
                    sceneId,
                    await SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId),
                    runtime.localTextureLibrary),
                runtime.ConnectivityManager,
                runtime.CommercialManager
            ));

            return runtime;
        }

    }
}
