/*
 * Downloads scene thumbnails, and callers asking for the same scene while a download is running
 * share that one download. It also uploads thumbnails as base64 through the team api. The team api
 * is taken from the session each time the session raises its user session event, so uploads throw
 * until that event has fired. Downloaded bytes pass through a base64 decode, and a null download
 * gives an empty array.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Entities.Helper;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.inputs;
using JalvorixTeams.models.ValueObjects;
using Serilog;


namespace BeldaRel {
    /// <summary>
    /// _currentSceneThumbnailDownloadingTasks maps each scene id to its running download task and
    /// holds an entry only while that download is awaited.
    /// </summary>
    public class SceneAssetDownloader : ISceneAssetDownloader {
        private readonly Session         _session;
        private readonly AssetDownloader _assetDownloader;
        private          TeamApi         _teamApi;

        private          ILogger                                                      _logger;

        private readonly ConcurrentDictionary<SceneId, Task<byte[]>> _currentSceneThumbnailDownloadingTasks = new ConcurrentDictionary<SceneId, Task<byte[]>>();

        public SceneAssetDownloader(ILogger logger, Session session) {
            _logger     = logger.ForContext<SceneAssetDownloader>();
            _session    = session;
            _assetDownloader = session.assetDownloader;
            _session.onUserSessionSet += Session_OnUserSessionSet;
        }

        public async Task<byte[]> GetThumbnailForScene(RmpScene scene, Action<byte[]> onRemoteLoadSuccess = null) {
            // A caller arriving during a running download for this scene awaits the same task and
            // gets its bytes or its exception.
            if (_currentSceneThumbnailDownloadingTasks.TryGetValue(scene.scene_id, out var task)) {
                return await task;
            }

            var loadScenePreviewResultTask = DownloadThumbnailAndDecodeIntoJpg(scene.scene_id);
            // If another caller adds an entry between the lookup and this add, TryAdd returns
            // false and this call still awaits its own download.
            _currentSceneThumbnailDownloadingTasks.TryAdd(scene.scene_id, loadScenePreviewResultTask);

            byte[] result;
            try {
                result = await loadScenePreviewResultTask;
            } finally {
                // The entry is removed whether the download succeeds or throws, so a later call
                // for that scene starts a new download.
                _currentSceneThumbnailDownloadingTasks.TryRemove(scene.scene_id, out _);
            }

            return result;
        }

        public Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(SceneId sceneId, ProjectId projectId, TeamId teamId, byte[] buffer) {
            // _teamApi stays null until the session has raised onUserSessionSet, so this throws
            // before then.
            if (_teamApi == null) {
                throw new ArgumentNullException(nameof(_teamApi));
            }

            var thumbnailBase64 = Convert.ToBase64String(buffer);

            return _teamApi.UploadSceneOrProjectThumbnail(new RmpProjectSceneThumbnailInput {
                project_id    = projectId,
                scene_id      = sceneId,
                is_scene_thumb = true,
                team_id       = teamId,
                base64_string = thumbnailBase64,
            });
        }


        private async Task<byte[]> DownloadThumbnailAndDecodeIntoJpg(SceneId sceneId) {
            var thumbnailUrl = _session.GetThumbnailURLForScene(sceneId);

            var imageBytes = await CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(tokenSource => _assetDownloader.DownloadFileFromUrlAsync(thumbnailUrl, tokenSource.Token));

            // The downloaded bytes are base64 decoded instead of being returned as they are, and a
            // null download becomes an empty array rather than null.
            return imageBytes == null ? Array.Empty<byte>() : WebUtilities.DecodeBase64ByteArrayToByteArray(imageBytes);
        }

        private void Session_OnUserSessionSet(object sender, EventArgs eventArgs) {
            _teamApi = _session.teamApi;
        }
    }
}
