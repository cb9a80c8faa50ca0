/*
 * Persistence contract for dashboard data. It covers mostly async loading, creation, update,
 * renaming, deletion and mark-deleted operations for projects and scenes, sample-scene copies and
 * thumbnail transfer. Its delete methods take RmpProject and RmpScene objects where IDashboardAPI
 * takes ids, no method accepts raiseSync or progressor arguments, and it is disposable.
 */
using System;
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence
{
    public interface IDashboardPersistence:
        IDisposable
    {
        Task<DashboardData> LoadData(TeamId teamId, IProgress<float> progress);
        Task<RmpProject> CreateProject(TeamId teamId, RmpProject project);
        Task DeleteProject(TeamId teamId, RmpProject rmpProject);
        Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene rmpScene);
        Task DeleteScene(TeamId teamId, RmpScene scene);
        Task UpdateProject(TeamId teamId, RmpProject rmpProject);
        /// <summary>
        /// UpdateScene takes no TeamId, unlike UpdateProject.
        /// </summary>
        Task UpdateScene(RmpScene rmpScene);
        Task<RmpCopySampleAssetsResult> CopySampleScene(TeamId teamId, RmpScene scene);
        Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId targetProjectId, RmpScene scene);

        /// <summary>
        /// Returns a string synchronously, while IDashboardAPI's counterpart returns
        /// Task&lt;string&gt;.
        /// </summary>
        string GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId);
        /// <summary>
        /// Takes no TeamId, unlike IDashboardAPI's DownloadFileFromUrlAsync.
        /// </summary>
        Task<byte[]> DownloadFileFromUrlAsync(string thumbnailUrl, System.Threading.CancellationToken cancellationToken);
        Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer);
        Task RenameProject(RmpProject project, string projectName);

        Task MarkProjectDeleted(RmpProject project);

        Task MarkProjectAndSceneAsModified( RmpProject project,  RmpScene scene );
        Task RenameScene(RmpScene scene, string sceneName);

        Task MarkSceneDeleted(RmpScene scene);
    }
}
