/*
 * Declares the dashboard service. It offers async creation, copying, import, renaming, updating
 * and deletion of projects and scenes, thumbnail transfer and offline checks, plus synchronous
 * lookups and counts over the loaded DashboardData. Events report each project or scene add,
 * delete and update, a sync request and a finished data load. CreateProject, CreateDefaultProject,
 * DeleteProject, CreateScene, DeleteScene, UpdateProject and UpdateScene take optional raiseSync
 * (true) and progressor (null) arguments. The list, count and project lookups default
 * excludeDeleted to true. It extends IProgressionAPI and IDisposable, so the owner of an
 * implementation must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Syncing;
using JalvorixTeams.models.assets;
using StudioRuntimes.FileAPI.Scene;

namespace StudioRuntimes.FileAPI.Dashboard
{
    public interface IDashboardAPI:
        IProgressionAPI,
        IDisposable
    {
        event EventHandler<RaiseSyncEventArgs> onSyncRequested;

        event EventHandler<RmpScene> onSceneAdded;
        event EventHandler<RmpScene> onSceneDeleted;
        event EventHandler<RmpScene> onSceneUpdated;
        event EventHandler<RmpProject> onProjectAdded;
        event EventHandler<RmpProject> onProjectDeleted;
        event EventHandler<RmpProject> onProjectUpdated;
        event EventHandler<EventArgs> onDashboardDataLoaded;

        DashboardData dashboardData { get; }

        /// <summary>
        /// C# takes default argument values from the static type at the call site, so a call
        /// through this interface uses these defaults even where an implementing class declares
        /// others. The two overloads differ only in the second argument: a ready RmpProject or a
        /// project name.
        /// </summary>
        Task<RmpProject> CreateProject(TeamId teamId, RmpProject project, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task<RmpProject> CreateProject(TeamId teamId, string projectName, ProjectId projectId = null, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task<RmpProject> CreateDefaultProject(TeamId teamId, StudioUser creator, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task DeleteProject(TeamId teamId, ProjectId projectId, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene scene, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false);
        Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, string sceneName, bool raiseSync = true, StudioRuntimeTask progressor = null, bool isSystemOperation = false, UserId createdByUserId = null);
        /// <summary>
        /// Unlike CreateScene, every parameter is required, and no raiseSync or progressor is
        /// accepted.
        /// </summary>
        Task<RmpScene> CopyScene(string persistencePath ,  RmpScene sourceScene, string sceneName, TeamId toTeamId, ProjectId toProjectId, UserId createdByUserId);
        /// <summary>
        /// Returns Task&lt;bool&gt;, while DeleteProject returns a plain Task.
        /// </summary>
        Task<bool> DeleteScene(TeamId teamId, ProjectId projectId, SceneId sceneId, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task UpdateProject(TeamId teamId, RmpProject project, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task UpdateScene(TeamId teamId, RmpScene scene, bool raiseSync = true, StudioRuntimeTask progressor = null);
        Task RenameProject(RmpProject project, string newName);
        Task RenameScene(RmpScene scene, string newName);
        void SetUserId(UserId userId);
        /// <summary>
        /// A one-argument call, LoadData(teamId), binds to this obsolete overload because the other
        /// overload's progress parameter has no default; passing a progress value, even null,
        /// reaches the current overload.
        /// </summary>
        [Obsolete]
        Task LoadData(TeamId teamId);
        /// <summary>
        /// raiseOnDashboardDataLoaded defaults to true; RaiseDashboardDataLoaded is also public.
        /// </summary>
        Task LoadData(TeamId teamId, IProgress<float> progress, bool raiseOnDashboardDataLoaded = true);
        [Obsolete("Use StudioRuntimeCore.CopySampleScene")]
        Task<RmpScene> CopySampleScene(RmpScene rmpScene, TeamId teamId, IProgress<float> progress = null);
        [Obsolete("Use StudioRuntimeCore.CopySampleSceneToProject")]
        Task<RmpScene> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene, IProgress<float> progressor = null);
        /// <summary>
        /// With exactly three arguments, both CopySampleSceneToProject overloads apply. C# prefers
        /// the candidate that needs no default-filled parameter, so such a call binds here and not
        /// to the obsolete overload above.
        /// </summary>
        Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId projectId, RmpScene rmpScene);
        void ClearData();
        /// <summary>
        /// Asynchronous here, though the persistence interface's GetThumbnailURLForScene returns a
        /// string directly.
        /// </summary>
        Task<string> GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId);
        Task<byte[]> DownloadFileFromUrlAsync(TeamId teamId, string thumbnailUrl, System.Threading.CancellationToken cancellationToken);
        Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer);
        bool IsSampleScenesLoaded();
        void UpdateSampleScenes(List<RmpScene> sampleScenes);
        Task PermanentlyDeleteProject(RmpProject rmpProject);
        List<RmpScene> GetAllScenes(bool excludeDeleted = true);
        List<RmpScene> GetProjectScenes(ProjectId projectId, bool excludeDeleted = true);
        /// <summary>
        /// Neither scene-by-id lookup nor GetSceneNameFromId takes an excludeDeleted flag.
        /// </summary>
        RmpScene GetSceneFromId(ProjectId projectId, SceneId sceneId);
        bool TryGetSceneFromId(ProjectId projectId, SceneId sceneId, out RmpScene scene);
        string GetSceneNameFromId(ProjectId projectId, SceneId sceneId);
        List<RmpProject> GetProjects(bool excludeDeleted = true);
        RmpProject GetProjectFromId(ProjectId projectId, bool excludeDeleted = true);
        bool TryGetFirstValidProject(UserId userId, out RmpProject project);
        /// <summary>
        /// The out parameter comes before the optional excludeDeleted flag, which defaults to true.
        /// </summary>
        bool TryGetProjectFromId(ProjectId projectId, out RmpProject project, bool excludeDeleted = true);
        string GetProjectNameFromId(ProjectId projectId);
        int GetProjectsCount(bool excludeDeleted = true, UserId createdByUserId = null);
        int GetProjectSceneCount(ProjectId projectId, bool excludeDeleted = true, UserId createdByUserId = null);
        bool CanModifyOrDeleteAsset(StudioUser user, RmpAssetBase asset);
        void Attach(SceneAPI sceneAPI);
        void Detach(SceneAPI sceneAPI);
        Task ImportScene(string persistencePath, string sceneSourcePath, TeamId teamId, ProjectId projectId, UserId createdByUserId);
        Task<bool> IsSceneAvailableOffline(IScenePersistenceFactory scenePersistenceFactory, RmpScene scene);

        void RaiseDashboardDataLoaded();
    };
}
