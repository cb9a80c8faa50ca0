using System;
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace BeldaRel
{
    /// <summary>Scene thumbnails: fetched for the dashboard, uploaded when a scene is saved.</summary>
    public interface ISceneAssetDownloader
    {
        Task<byte[]> GetThumbnailForScene(RmpScene scene, Action<byte[]> onRemoteLoadSuccess = null);
        Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(SceneId sceneId, ProjectId projectId, TeamId teamId, byte[] buffer);
    }
}
