/*
 * Keeps an in-memory cache of a team's projects and their scene lists in a DashboardData, filled
 * from and written through a per-team persistence object that the injected factory creates in each
 * method that needs one. Mutating methods check the cache first, await the persistence call,
 * update the cache, raise the matching added, deleted or updated event and, when asked,
 * onSyncRequested so a listener can push the change. LoadData has to run before the create,
 * delete, update and lookup methods, which throw or return false when a project or its scene list
 * is not cached. Attach routes a SceneAPI's sync requests here, where the scene and its project
 * are marked modified through a retried SQLite write before the request is raised again.
 */
using Entities.Abstractions.Generics;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using JalvorixTeams.models.assets;
using Serilog;
using Serilog.Events;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Syncing;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using StudioRuntimes.FileAPI.Dashboard.Persistence;
using Polly;
using Microsoft.Data.Sqlite;
using Polly.Retry;

namespace StudioRuntimes.FileAPI.Dashboard
{
    /// <summary>
    /// The progressors collection used by the obsolete LoadData overload is not declared here and
    /// comes from the ProgressionAPI base.
    /// </summary>
    public class DashboardAPI : ProgressionAPI, IDashboardAPI
    {
        #region Events
        /// <summary>
        /// Carries team, project, an optional scene id, a flag and an optional asset id; the flag
        /// is true only in CopyScene, and an asset id is only forwarded from SceneAPI requests.
        /// </summary>
        public event EventHandler<RaiseSyncEventArgs> onSyncRequested;
        public event EventHandler<RmpScene> onSceneAdded;
        public event EventHandler<RmpScene> onSceneDeleted;
        public event EventHandler<RmpScene> onSceneUpdated;

        public event EventHandler<RmpProject> onProjectAdded;
        public event EventHandler<RmpProject> onProjectDeleted;
        public event EventHandler<RmpProject> onProjectUpdated;
        /// <summary>
        /// Raised by LoadData when its flag is true, or on demand through RaiseDashboardDataLoaded.
        /// </summary>
        public event EventHandler<EventArgs> onDashboardDataLoaded;
        #endregion

        /// <summary>
        /// Returns the one cache instance; the field is readonly, so ClearData and LoadData empty
        /// and refill it in place and holders of this reference see those changes.
        /// </summary>
        public DashboardData dashboardData => _dashboardData;

        /// <summary>
        /// Default created_by for projects and scenes built here when no explicit user is given; it
        /// stays null until SetUserId is called.
        /// </summary>
        protected UserId userId { get; private set; }

        #region Private Variables
        private readonly Serilog.ILogger _logger;
        private readonly DashboardData _dashboardData = new DashboardData();
        private readonly IDashboardPersistenceFactory _dashboardPersistenceFactory;
        /// <summary>
        /// Built lazily on the first MarkProjectAndSceneAsModified call and reused for every call
        /// after that.
        /// </summary>
        AsyncRetryPolicy _markProjectAndSceneAsModifiedPolicy;
        #endregion

        public DashboardAPI(Serilog.ILogger logger, IDashboardPersistenceFactory dashboardPersistenceFactory)
        {
            // Log events from this class are tagged with DashboardData as their source context.
            _logger = logger.ForContext<DashboardData>();
            _dashboardPersistenceFactory = dashboardPersistenceFactory;
        }

        /// <summary>
        /// Nothing is released here; event subscribers and any SceneAPI attached through Attach
        /// stay connected until Detach is called.
        /// </summary>
        public void Dispose()
        {
        }

        public void SetUserId(UserId userId)
        {
            this.userId = userId;
        }

        /// <summary>
        /// The scene record is created in the cache and persistence first, without a sync request,
        /// so its new scene id can be the target for the SQLite import of the source data; no sync
        /// is raised afterwards either.
        /// </summary>
        public async Task ImportScene(string persistencePath, string sceneSourcePath, TeamId teamId, ProjectId projectId, UserId createdByUserId)
        {
            var scene = await CreateScene(teamId, projectId, "Imported Scene", raiseSync: false, createdByUserId: createdByUserId);
            await SQLiteScenePersistence.ImportScene(persistencePath, sceneSourcePath, teamId, projectId, scene.scene_id, createdByUserId);
        }

        /// <summary>
        /// Availability is the first true result of three checks run in order: a new scene, local
        /// data, then synced; once one is true the later checks are skipped.
        /// </summary>
        public async Task<bool> IsSceneAvailableOffline(IScenePersistenceFactory scenePersistenceFactory, RmpScene scene)
        {
            var scenePersistence = await scenePersistenceFactory.Create(scene.team_id, scene.project_id, scene.scene_id);
            var isAvailable = await scenePersistence.IsNewScene();
            if (!isAvailable)
            {
                isAvailable = await scenePersistence.HasLocalData();
            }

            if (!isAvailable)
            {
                isAvailable = await scenePersistence.IsSynced();
            }

            return isAvailable;
        }


        public void RaiseDashboardDataLoaded()
        {
            onDashboardDataLoaded?.Invoke(this, EventArgs.Empty);
        }

        [Obsolete]
        public async Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IProgress<float> progress = null)
        {
            // Searches every cached project, deleted ones included, for the first sample project.
            var sampleProject = _dashboardData.projects.FirstOrDefault(x => x.IsSampleProject());
            progress?.Report(0.2f);

            if (sampleProject == null)
            {
                // With no sample project cached, one is created under a new id and a sync is
                // requested for it.
                sampleProject = await CreateProject(teamId, "My sample scenes", null, true, null);
                progress?.Report(0.4f);
            }

            return await CopySampleSceneToProject(teamId, sampleProject.project_id, rmpScene, progress);
        }

        [Obsolete]
        public async Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IProgress<float> progress = null)
        {
            // Reports 0.4 again, so a caller that just created the sample project sees no step
            // backwards.
            progress?.Report(0.4f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            var result = await dashboardPersistence.CopySampleSceneToProject(teamId, projectId, rmpScene);

            progress?.Report(0.8f);

            // Both the destination project and the destination scene must be present; otherwise it
            // throws before the cache or any event is touched.
            if (!CopiedSampleSceneIsValid(result))
            {
                throw new Exception("Copied sample scene did not validate");
            }

            var newRmpScene = new RmpScene();
            newRmpScene.UpdateFrom(result.destination_scene);
            // Assumes the target project's scene list is already cached by LoadData or
            // CreateProject.
            _dashboardData.projectScenes[projectId].Add(newRmpScene);
            onSceneAdded?.Invoke(this, newRmpScene);
            progress?.Report(1.0f);
            return newRmpScene;
        }

        /// <summary>
        /// Passes the persistence result straight back: no validation, no cache update and no
        /// events.
        /// </summary>
        public async Task<JalvorixTeams.models.assets.RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            return await dashboardPersistence.CopySampleSceneToProject(teamId, projectId, rmpScene);
        }

        private bool CopiedSampleSceneIsValid(RmpCopySampleAssetsResult result)
        {
            // A result with a null destination project fails regardless of the scene.
            if (result.destination_project == null)
            {
                return false;
            }

            if (result.destination_scene == null)
            {
                return false;
            }

            _logger.Verbose($"[CopiedSampleSceneIsValid] : is true");

            return true;
        }

        [Obsolete]
        public async Task LoadData(TeamId teamId)
        {
            // The task is added to progressors so the load is visible while it runs; the finally
            // block removes it whatever the outcome.
            var loadingTeamDataProgressor = new StudioRuntimeTask("Loading team data", StudioRuntimeTaskId.LoadingTeamData);
            progressors.Add(loadingTeamDataProgressor);
            try
            {
                await LoadData(teamId, loadingTeamDataProgressor);
                progressors.Remove(loadingTeamDataProgressor);
            }
            catch (Exception e)
            {
                // The failure is logged as fatal and rethrown to the caller unchanged.
                _logger.Fatal(e, "Failed to load data.s");
                throw;
            }
            finally
            {
                progressors.Remove(loadingTeamDataProgressor);
            }
        }

        /// <summary>
        /// The persistence load completes before the cache is cleared, so a load that throws leaves
        /// the previous cache as it was.
        /// </summary>
        public async Task LoadData(TeamId teamId, IProgress<float> progress, bool raiseOnDashboardDataLoaded = true)
        {
            progress?.Report(0.1f);

            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);

            var loaded = await dashboardPersistence.LoadData(teamId, progress);

            // From here the cache is rebuilt only from the loaded projects; scenes keyed under a
            // project id that is not in loaded.projects are dropped.
            _dashboardData.Clear();

            foreach (var pj in loaded.projects)
            {
                // Every loaded project gets a scene list, empty when none was loaded, so later
                // projectScenes[projectId] lookups succeed for each cached project.
                var scenes = new EventList<RmpScene>();

                if (loaded.projectScenes.TryGetValue(pj.project_id, out var loadedScenes))
                {
                    scenes.AddRange(loadedScenes);
                }

                _dashboardData.projectScenes.Add(pj.project_id, scenes);

                _dashboardData.projects.Add(pj);
            }

            if (raiseOnDashboardDataLoaded)
            {
                onDashboardDataLoaded?.Invoke(this, EventArgs.Empty);
            }
        }


        #region Project Creation

        /// <summary>
        /// The duplicate check runs over all cached projects, deleted ones included; the cache then
        /// stores the object returned by persistence, not the argument.
        /// </summary>
        public async Task<RmpProject> CreateProject(TeamId teamId, RmpProject project, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            // We cannot add duplicated project ids.
            if (_dashboardData.projects.Find(x => x.project_id == project.project_id) != null)
            {
                // The helper logs with the caller's location and returns the exception, which is
                // thrown here; the message names the project, not its id.
                throw NewExceptionAndLogError($"{GetType().Name}.{nameof(CreateProject)} - Trying to add a project but project id already exists:{project.name}");
            }

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            var createdProject = await dashboardPersistence.CreateProject(teamId, project);

            _dashboardData.projects.Add(createdProject);
            // An empty scene list is registered at once so CreateScene and the scene lookups work
            // for the new project.
            _dashboardData.projectScenes.Add(createdProject.project_id, new EventList<RmpScene>());

            progressor?.Report(0.8f);

            onProjectAdded?.Invoke(this, createdProject);

            if (raiseSync)
            {
                // The sync request covers the project only, so its scene id is null.
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId, createdProject.project_id, null, false, null));
            }

            progressor?.Report(0.9f);
            return createdProject;
        }

        public Task<RmpProject> CreateProject(TeamId teamId, string projectName, ProjectId projectId = null, bool raiseSync = true, StudioRuntimeTask progressor = null)
        {
            // One timestamp is used for both created_at and last_modified, so a fresh project
            // starts with the two equal.
            var unixNow = SyncingHelper.GetUnixNow();
            var project = new RmpProject
            {
                created_by = userId,
                team_id = teamId,
                project_id = projectId ?? ProjectId.New(),
                name = projectName,
                created_at = unixNow,
                last_modified = unixNow
            };

            return CreateProject(teamId, project, raiseSync);
        }

        /// <summary>
        /// A creator with a name whose firstName is X gets "X's project"; one without a name gets
        /// "My first project".
        /// </summary>
        public Task<RmpProject> CreateDefaultProject(TeamId teamId, BeldaRel.models.StudioUser creator, bool raiseSync = true, StudioRuntimeTask progressor = null)
        {
            var projectName = creator.HasName()
                ? $"{creator.firstName}'s project"
                : "My first project";

            return CreateProject(teamId, projectName, null, raiseSync, progressor);
        }
        #endregion

        #region Project Deletion
        /// <summary>
        /// A soft delete through MarkProjectDeleted; the project and its scene list stay in the
        /// cache, and lookups that exclude deleted projects depend on its is_deleted flag.
        /// </summary>
        public async Task DeleteProject(TeamId teamId, ProjectId projectId, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            var projectToDelete = _dashboardData.projects.Find(x => x.project_id == projectId);

            if (projectToDelete == null)
            {
                throw new InvalidOperationException($"Project with Id: {projectId} not found.");
            }
            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            await dashboardPersistence.MarkProjectDeleted(projectToDelete);

            progressor?.Report(0.8f);
            onProjectDeleted?.Invoke(this, projectToDelete);
            // The sync is raised only when requested and when someone is subscribed.
            if (raiseSync && onSyncRequested != null)
            {
                onSyncRequested(this, new RaiseSyncEventArgs(teamId, projectId, null, false, null));
            }

            progressor?.Report(0.9f);
        }
        #endregion

        #region Scene Creation
        /// <summary>
        /// created_by falls back to the userId property when no creator is passed; each call gets a
        /// new SceneId and equal created_at and last_modified.
        /// </summary>
        public Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, string sceneName, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false, UserId createdByUserId = null)
        {
            var unixNow = SyncingHelper.GetUnixNow();

            var scene = new RmpScene
            {
                created_by = createdByUserId ?? userId,
                team_id = teamId,
                project_id = projectId,
                scene_id = SceneId.New(),
                name = sceneName,
                created_at = unixNow,
                last_modified = unixNow,
            };

            return CreateScene(teamId, projectId, scene, raiseSync, null, isSystemOperation);
        }

        /// <summary>
        /// Three checks run in order before anything is written: the scene's team must equal
        /// teamId, the project must be cached under that same team, and it must be user-modifiable
        /// unless isSystemOperation is set.
        /// </summary>
        public async Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene scene, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false)
        {
            if (scene.team_id != teamId)
            {
                throw new InvalidOperationException($"Team mismatch for scene {scene.scene_id}. Current active team is ({teamId}) but the team ID for scene is ({scene.team_id}).");
            }

            // Matching on both team and project id means a cached project of another team with the
            // same id is not found.
            var project = _dashboardData.projects.Find(x => x.team_id == teamId && x.project_id == projectId);
            if (project == null)
            {
                throw new InvalidOperationException($"Trying to add a scene but project ({projectId}) not exists for team ({teamId})");
            }

            // The isSystemOperation is a hack, ideally you wouldn't ever be able to create a scene in a non-user modifiable project.
            if (!project.IsUserModifiable() && !isSystemOperation)
            {
                throw new InvalidOperationException($"Trying to add a scene to a non-user-modifiable project ({projectId})");
            }

            progressor?.Report(0.2f);

            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            var createdScene = await dashboardPersistence.CreateScene(teamId, projectId, scene);

            // The scene returned by persistence, not the argument, is what gets cached and passed
            // to the events.
            _dashboardData.projectScenes[projectId].Add(createdScene);

            progressor?.Report(0.8f);

            // Exceptions in those delegates are NOT our errors
            try
            {
                onSceneAdded?.Invoke(this, createdScene);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to handle 'onSceneAdded'");
            }

            // A throwing sync handler is logged like a throwing onSceneAdded handler, so once
            // persistence has written the scene the method still returns it.
            if (raiseSync && onSyncRequested != null)
            {
                try
                {
                    onSyncRequested(this, new RaiseSyncEventArgs(teamId, projectId, createdScene.scene_id, false, null));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to handle 'onSyncRequested'");
                }
            }

            progressor?.Report(0.9f);
            return createdScene;
        }
        #endregion

        #region Scene Copy
        /// <summary>
        /// Only copies within the same team; the new scene records the source team, project and
        /// scene ids and gets its own new SceneId.
        /// </summary>
        public async Task<RmpScene> CopyScene(string persistencePath, RmpScene sourceScene, string sceneName, TeamId toTeamId, ProjectId toProjectId, UserId toCreatedByUserId)
        {
            if (sourceScene.team_id != toTeamId)
            {
                throw new NotSupportedException("Copying between teams is not yet supported!");
            }

            var unixNow = TimestampHelper.GetUnixNow();

            var scene = new RmpScene
            {
                created_by = toCreatedByUserId ?? userId,
                team_id = toTeamId,
                project_id = toProjectId,
                scene_id = SceneId.New(),

                source_team_id = sourceScene.team_id,
                source_project_id = sourceScene.project_id,
                source_scene_id = sourceScene.scene_id,
                name = sceneName,
                created_at = unixNow,
                last_modified = unixNow,
            };

            // Created with raiseSync false and isSystemOperation false, so the target project must
            // be user-modifiable and no sync goes out before the SQLite data is copied.
            var copiedScene = await CreateScene(scene.team_id, scene.project_id, scene, raiseSync: false, progressor: null);

            // The scene data is copied into the storage of the scene just created, under
            // persistencePath.
            await SQLiteScenePersistence.CopyScene(persistencePath, sourceScene, copiedScene);

            if (onSyncRequested != null)
            {
                // The only sync raised with its flag argument set to true.
                onSyncRequested(this, new RaiseSyncEventArgs(copiedScene.team_id, copiedScene.project_id, copiedScene.scene_id, true, null));
            }

            return copiedScene;
        }
        #endregion

        #region Scene Deletion
        /// <summary>
        /// Returns true on success and throws when anything is missing, so false is never returned;
        /// the delete is a soft one through MarkSceneDeleted, and the cached entry stays in its
        /// list.
        /// </summary>
        public async Task<bool> DeleteScene(TeamId teamId, ProjectId projectId, SceneId sceneId, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            var project = _dashboardData.projects.Find(x => x.project_id == projectId);

            if (project == null)
            {
                throw new InvalidOperationException($"Project with Id: {projectId} not found.");
            }

            // The indexer assumes that a cached project always has a scene list, which LoadData
            // and CreateProject both provide.
            var scene = _dashboardData.projectScenes[projectId].Find(x => x.scene_id == sceneId);

            if (scene == null)
            {
                throw new InvalidOperationException($"Scene with Id: '{sceneId}' not found.");
            }

            progressor?.Report(0.2f);

            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            await dashboardPersistence.MarkSceneDeleted(scene);

            progressor?.Report(0.8f);
            onSceneDeleted?.Invoke(this, scene);
            if (raiseSync && onSyncRequested != null)
            {
                onSyncRequested(this, new RaiseSyncEventArgs(teamId, projectId, sceneId, false, null));
            }

            progressor?.Report(0.9f);

            return true;
        }

        #endregion

        #region Update Assets
        /// <summary>
        /// The project is found by ID, not project_id; the incoming values are copied onto the
        /// cached instance with UpdateFrom, so existing references see them, and that instance is
        /// what gets persisted.
        /// </summary>
        public async Task UpdateProject(TeamId teamId, RmpProject project, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            if (teamId == null)
            {
                throw new ArgumentNullException(nameof(teamId));
            }

            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);

            var rmpProject = _dashboardData.projects.Find(x => x.ID == project.ID);

            if (rmpProject == null)
            {
                throw new InvalidOperationException($"Project wit Id:{project.project_id} not found");
            }

            // The cache is changed before the write, so a failing persistence call leaves the new
            // values in memory.
            rmpProject.UpdateFrom(project);
            await dashboardPersistence.UpdateProject(teamId, rmpProject);
            onProjectUpdated?.Invoke(this, rmpProject);

            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId, rmpProject.project_id, null, false, null));
            }

            progressor?.Report(0.8f);
        }

        /// <summary>
        /// The scene is found by project id and scene id, and UpdateFrom copies the argument's
        /// values onto the cached instance before it is persisted; as with projects, a failing
        /// write leaves those values cached.
        /// </summary>
        public async Task UpdateScene(TeamId teamId, RmpScene scene, bool raiseSync, StudioRuntimeTask progressor = null)
        {
            var project = _dashboardData.projects.Find(x => x.project_id == scene.project_id);

            if (project == null)
            {
                throw new InvalidOperationException($"Project '{scene.project_id}' not found.");
            }

            var sceneToModify = _dashboardData.projectScenes[scene.project_id].Find(x => x.scene_id == scene.scene_id);

            if (sceneToModify == null)
            {
                throw new InvalidOperationException($"Scene '{scene.scene_id}' not found.");
            }

            progressor?.Report(0.1f);
            sceneToModify.UpdateFrom(scene);

            progressor?.Report(0.2f);
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            await dashboardPersistence.UpdateScene(sceneToModify);
            onSceneUpdated?.Invoke(this, sceneToModify);

            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(teamId, project.project_id, scene.scene_id, false, null));
            }

            progressor?.Report(0.8f);
        }
        #endregion

        #region Get Assets
        /// <summary>
        /// When excluding deleted items, every scene of a deleted project is skipped, along with
        /// deleted scenes in live projects; with false, all cached scenes are returned.
        /// </summary>
        public List<RmpScene> GetAllScenes(bool excludedDeleted = true)
        {
            var scenes = new List<RmpScene>();
            var projects = GetProjects(excludedDeleted);

            foreach (var project in projects)
            {
                var projectScenes = GetProjectScenes(project.project_id, excludedDeleted);
                foreach (var scene in projectScenes)
                {
                    scenes.Add(scene);
                }
            }

            return scenes;
        }

        /// <summary>
        /// With excludedDeleted false the predicate is true for every scene; with true only scenes
        /// whose is_deleted is false remain. The result is a new list holding the cached scene
        /// objects.
        /// </summary>
        public List<RmpScene> GetProjectScenes(ProjectId projectId, bool excludedDeleted = true)
        {
            if (_dashboardData.projectScenes.TryGetValue(projectId, out var scenes))
            {
                var filteredScenes = scenes.Where(x => !excludedDeleted || x.is_deleted == false);
                return filteredScenes.ToList();
            }

            throw new ArgumentOutOfRangeException($"Could not find scenes in project {projectId}");
        }

        /// <summary>
        /// Null ids throw ArgumentNullException; a project or scene that is not found throws
        /// RmpResourceNotFoundException with the id value and the id's type name.
        /// </summary>
        public RmpScene GetSceneFromId(ProjectId projectId, SceneId sceneId)
        {
            if (projectId == null)
            {
                throw new ArgumentNullException(nameof(projectId));
            }

            if (sceneId == null)
            {
                throw new ArgumentNullException(nameof(sceneId));
            }

            if (!TryGetSceneFromId(projectId, sceneId, out var _scene))
            {
                throw new RmpResourceNotFoundException(sceneId.Value, sceneId.GetType().Name);
            }

            return _scene;
        }

        /// <summary>
        /// No deleted filter is applied, so deleted scenes are found too; false means either the
        /// project has no cached scene list or the scene is not in it.
        /// </summary>
        public bool TryGetSceneFromId(ProjectId projectId, SceneId sceneId, out RmpScene scene)
        {
            scene = null;

            if (!_dashboardData.projectScenes.TryGetValue(projectId, out var scenes))
            {
                return false;
            }

            scene = scenes.Find(x => x.scene_id == sceneId);

            if (scene == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves deleted scenes as well, and throws rather than returning null when the scene is
        /// missing.
        /// </summary>
        public string GetSceneNameFromId(ProjectId projectId, SceneId sceneId)
        {
            return GetSceneFromId(projectId, sceneId).name;
        }

        /// <summary>
        /// Returns a new list each call; changing the list leaves the cache as it is, but its
        /// elements are the cached objects.
        /// </summary>
        public List<RmpProject> GetProjects(bool excludeDeleted = true)
        {
            return _dashboardData.projects.Where(x => !excludeDeleted || x.is_deleted == false).ToList();
        }

        public RmpProject GetProjectFromId(ProjectId projectId, bool excludeDeleted = true)
        {
            if (projectId == null)
            {
                throw new ArgumentNullException(nameof(projectId));
            }

            if (!TryGetProjectFromId(projectId, out var project, excludeDeleted))
            {
                throw new RmpResourceNotFoundException(projectId.Value, projectId.GetType().Name);
            }

            return project;
        }

        /// <summary>
        /// Goes through GetProjects, so a deleted project counts as not found unless excludeDeleted
        /// is false.
        /// </summary>
        public bool TryGetProjectFromId(ProjectId projectId, out RmpProject project, bool excludeDeleted = true)
        {
            var projects = GetProjects(excludeDeleted);
            project = projects.Find(x => x.project_id == projectId);
            return project != null;
        }

        /// <summary>
        /// Candidates are non-deleted, user-modifiable projects; one created by the given userId,
        /// which shadows the property, is preferred, and otherwise the first in cache order is
        /// used. With no candidates it returns false and leaves a new empty RmpProject in project,
        /// not null.
        /// </summary>
        public bool TryGetFirstValidProject(UserId userId, out RmpProject project)
        {
            project = new RmpProject();
            var projects = GetProjects().Where(x => x.IsUserModifiable()).ToList();

            if (projects.Count == 0)
            {
                return false;
            }

            project = projects.Find(x => x.created_by == userId);

            if (project == null)
            {
                project = projects.First();
            }

            return project != null;
        }

        /// <summary>
        /// Includes deleted projects, so their names still resolve.
        /// </summary>
        public string GetProjectNameFromId(ProjectId projectId)
        {
            return GetProjectFromId(projectId, excludeDeleted: false).name;
        }

        /// <summary>
        /// Filters apply one after the other; for example, projects A by U, B by U but deleted, and
        /// C by V give 1 for U with the defaults and 2 for U with excludeDeleted false.
        /// </summary>
        public int GetProjectsCount(bool excludeDeleted = true, UserId createdByUserId = null)
        {
            var projects = _dashboardData.projects.ToList();

            if (excludeDeleted)
            {
                projects = projects.FindAll(x => !x.is_deleted);
            }

            if (createdByUserId != null)
            {
                projects = projects.FindAll(x => x.created_by == createdByUserId);
            }

            return projects.Count;
        }

        /// <summary>
        /// Unlike TryGetSceneFromId, a project with no cached scene list throws
        /// RmpResourceNotFoundException instead of returning a result.
        /// </summary>
        public int GetProjectSceneCount(ProjectId projectId, bool excludeDeleted = true, UserId createdByUserId = null)
        {
            if (!_dashboardData.projectScenes.TryGetValue(projectId, out var scenes))
            {
                throw new RmpResourceNotFoundException(projectId.Value, projectId.GetType().Name);
            }

            var scenesInProject = scenes.ToList();
            if (excludeDeleted)
            {
                scenesInProject = scenesInProject.FindAll(x => !x.is_deleted);
            }

            if (createdByUserId != null)
            {
                scenesInProject = scenesInProject.FindAll(x => x.created_by == createdByUserId);
            }

            return scenesInProject.Count;
        }

        #endregion

        #region Membership user edit/delete capabilities
        /// <summary>
        /// Is the current user allowed to modify or delete the given asset
        /// </summary>
        public bool CanModifyOrDeleteAsset(BeldaRel.models.StudioUser user, RmpAssetBase asset)
        {
            // Both the feature flag and the admin bit are needed; with the flag off, admins fall
            // through to the same ownership check as other users.
            if (Entities.Helper.FeatureFlags.TeamSharedScenes.UseAdminEditDelete && user.isAdmin)
            {
                // team admin can edit/delete any assets in the team
                return true;
            }

            // we only allow users to modify/delete their own assets
            return user.userId == asset.created_by;
        }
        #endregion

        /// <summary>
        /// Standard event semantics apply: attaching the same SceneAPI twice runs the handler twice
        /// per request, and each Detach removes one subscription.
        /// </summary>
        public void Attach(SceneAPI sceneAPI)
        {
            sceneAPI.onSyncRequested += SceneAPI_onSyncRequested;
        }

        public void Detach(SceneAPI sceneAPI)
        {
            sceneAPI.onSyncRequested -= SceneAPI_onSyncRequested;
        }

        /// <summary>
        /// An async void handler cannot be awaited by whoever raises the event, so every failure is
        /// caught and logged here. A project or scene that is not cached ends the handler silently.
        /// </summary>
        private async void SceneAPI_onSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            try
            {
                var project = _dashboardData.projects.Find(x => x.project_id == e.project_id);

                if (project == null)
                {
                    return;
                }

                if (!_dashboardData.projectScenes.TryGetValue(e.project_id, out var scenes))
                {
                    return;
                }

                var scene = scenes.Find(x => x.scene_id == e.scene_id);

                if (scene == null)
                {
                    return;
                }

                // The modified mark is written before the events, so listeners see the scene after
                // its persistence is updated.
                await MarkProjectAndSceneAsModified(e.team_id, project, scene);

                onSceneUpdated?.Invoke(this, scene);
                // Raised again with the cached scene's own team, project and scene ids, with the
                // flag false and the original asset id forwarded.
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(scene.team_id, scene.project_id, scene.scene_id, false, e.asset_id));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to update scene as modified.");
            }
        }

        private async Task MarkProjectAndSceneAsModified(TeamId teamId, RmpProject project, RmpScene scene)
        {
            if(_markProjectAndSceneAsModifiedPolicy == null)
            {
                // Only SqliteException is retried, up to 3 times after the first attempt with
                // waits of 100, 200 and 300 ms; any other exception, or a fourth SQLite failure,
                // reaches the caller.
                _markProjectAndSceneAsModifiedPolicy =
              Policy.Handle<SqliteException>()
                  .WaitAndRetryAsync(3,
                      count => TimeSpan.FromMilliseconds(count * 100));
            }

            await _markProjectAndSceneAsModifiedPolicy.ExecuteAsync(async () =>
            {
                // The persistence object is created inside the retried delegate, so each attempt
                // asks the factory again.
                var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
                await dashboardPersistence.MarkProjectAndSceneAsModified(project, scene);
            });
            
        }



        /// <summary>
        /// Renames the given <typeparamref name="RmpProject"/> with the new name
        /// </summary>
        public async Task RenameProject(RmpProject project, string newName)
        {
            // No cache lookup is made, and a sync is always requested; the events carry the same
            // project instance that was passed in.
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(project.team_id);
            await dashboardPersistence.RenameProject(project, newName);
            // Sync the changes
            onProjectUpdated?.Invoke(this, project);
            onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(project.team_id, project.project_id, null, false, null));
        }

        /// <summary>
        /// Renames the given <typeparamref name="RmpScene"/> with the new name
        /// </summary>
        public async Task RenameScene(RmpScene scene, string newName)
        {
            // Works like RenameProject: no cache lookup, an unconditional sync request, and the
            // events carry the scene instance that was passed in.
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(scene.team_id);
            await dashboardPersistence.RenameScene(scene, newName);
            // Sync the changes
            onSceneUpdated?.Invoke(this, scene);
            onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(scene.team_id, scene.project_id, scene.scene_id, false, null));
        }

        public void ClearData()
        {
            // The same in-place Clear that LoadData calls before refilling; cached lookups fail
            // until the data is loaded again.
            _dashboardData.Clear();
        }

        public async Task<string> GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            // Only the factory call is awaited; the URL itself comes back from a synchronous
            // persistence call.
            return dashboardPersistence.GetThumbnailURLForScene(teamId, projectId, sceneId);
        }

        public async Task<byte[]> DownloadFileFromUrlAsync(TeamId teamId, string thumbnailUrl, CancellationToken cancellationToken)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            // A straight pass-through to the team's persistence, with the cancellation token
            // forwarded.
            return await dashboardPersistence.DownloadFileFromUrlAsync(thumbnailUrl, cancellationToken);
        }

        public async Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer)
        {
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(teamId);
            // A straight pass-through; the buffer goes to persistence as given.
            return await dashboardPersistence.UploadSceneThumbnailAsync(teamId, projectId, sceneId, buffer);
        }

        public bool IsSampleScenesLoaded()
        {
            // True only when sampleScenes holds at least one scene.
            return _dashboardData?.sampleScenes.Any() == true;
        }

        public void UpdateSampleScenes(List<RmpScene> sampleScenes)
        {
            // Replaces the contents in place, so holders of the sampleScenes reference see the new
            // scenes.
            _dashboardData.sampleScenes.Clear();
            _dashboardData.sampleScenes.AddRange(sampleScenes);
        }

        public async Task PermanentlyDeleteProject(RmpProject rmpProject)
        {
            // Calls persistence DeleteProject instead of MarkProjectDeleted; no cache change,
            // event or sync request follows.
            var dashboardPersistence = await _dashboardPersistenceFactory.Create(rmpProject.team_id);
            await dashboardPersistence.DeleteProject(rmpProject.team_id, rmpProject);
        }

        private static void MarkDeletedRmpAssetBase(RmpAssetBase rmpAsset)
        {
            // Flags the asset as deleted and moves last_modified to the current unix time.
            rmpAsset.SetDeleted(true);
            rmpAsset.last_modified = SyncingHelper.GetUnixNow();
        }

        #region Logging Helpers


        /// <summary>
        /// Log the given <paramref name="message" /> as an <see cref="Exception" />.
        ///
        /// The <paramref name="callerMemberName" />, <paramref name="callerFilePath" />, and
        /// <paramref name="callerLineNumber" /> parameters automatically default to the values of the
        /// method which called this method.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="callerMemberName">(Optional) The name of the caller method.</param>
        /// <param name="callerFilePath">(Optional) The file path to the caller method.</param>
        /// <param name="callerLineNumber">(Optional) The line number of the caller method.</param>
        /// <returns>The <see cref="Exception">Exception</see> that <paramref name="message" /> eventuated in.</returns>
        private Exception NewExceptionAndLogError(string message, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            // The caller details are forwarded explicitly, so the logged location is the original
            // caller and not this overload.
            return NewExceptionAndLogError(new Exception(message), callerMemberName, callerFilePath, callerLineNumber);
        }

        /// <summary>
        /// Logs the given <paramref name="exception" />.
        ///
        /// The <paramref name="callerMemberName" />, <paramref name="callerFilePath" />, and
        /// <paramref name="callerLineNumber" /> parameters automatically default to the values of the
        /// method which called this method.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="callerMemberName">(Optional) The name of the caller method.</param>
        /// <param name="callerFilePath">(Optional) The file path to the caller method.</param>
        /// <param name="callerLineNumber">(Optional) The line number of the caller method.</param>
        /// <returns>The <paramref name="exception"/> that this method logged.</returns>
        private Exception NewExceptionAndLogError(Exception exception, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            // Logs at error level and returns the exception without throwing it, so callers write
            // throw NewExceptionAndLogError(...), as CreateProject does.
            _logger.Error(exception, $"{callerMemberName} failed at: {callerFilePath}:{callerLineNumber}");

            return exception;
        }

        #endregion
    }
}
