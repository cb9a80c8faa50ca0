/*
 * Implements the scene persistence contract straight against the backend session, with no local
 * store. Supported operations forward to a Session call, and operations that need local state
 * (modification queues, sync flags, timestamps) throw NotSupportedException. Scene elements and
 * property changes share one static serializer, so uploaded bytes are read back in the same
 * format. Loading a scene lists assets, groups and textures in parallel. Syncing property changes
 * posts them inline, or above 100 entries uploads them as gzipped JSON to a signed URL. Change
 * lists from the server may come inline or through a URL that is downloaded and gunzipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper.IO;
using Entities.Animation.ClipPlayer;
using Entities.Connection;
using Entities.Persistence.Serializer;
using Entities.Persistence.Texture;
using EntityTypes.Folders;
using Newtonsoft.Json;
using BeldaRel;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.inputs;
using JalvorixTeams.models.ValueObjects;
using JalvorixTeamsUtil;
using StudioRuntimes.Syncing;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{


    /// <summary>
    /// Keeps no mutable state beyond what is injected at construction, and the methods shown pass
    /// their own team, project and scene arguments to the session.
    /// </summary>
    public sealed class BackendScenePersistence : IScenePersistence, IDisposable
    {

        /// <summary>
        /// Static and shared by every instance. The same serializer writes scene assets, clip
        /// groups, clips and property changes and reads them back, so replacing it changes the
        /// stored format for all of them at once.
        /// </summary>
        private static readonly IDataSerializer s_sceneAssetSerializer = new HeaderLZ4MessagePackDataSerializer();

        /// <summary>
        /// Carries the backend API calls; only the signed-URL transfers in the Util region go
        /// around it.
        /// </summary>
        private readonly Session _session;
        private readonly TeamId _teamId;
        private readonly ProjectId _projectId;
        private readonly SceneId _sceneId;
        /// <summary>
        /// Used here only to checksum downloaded texture files.
        /// </summary>
        private readonly LocalTextureLibrary _localTextureLibrary;

        private readonly Serilog.ILogger _logger;

        public BackendScenePersistence(Session session, TeamId teamId, ProjectId projectId, SceneId sceneId, LocalTextureLibrary localTextureLibrary, Serilog.ILogger logger)
        {
            _session = session;
            _teamId = teamId;
            _projectId = projectId;
            _sceneId = sceneId;
            _localTextureLibrary = localTextureLibrary;
            // Tags each log entry with this class as its source context.
            _logger = logger.ForContext<BackendScenePersistence>();
        }

        /// <summary>
        /// Nothing here owns a disposable resource, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
            //Do nothing
        }

        #region Test specific functions!
        /// <summary>
        /// Calls that throw NotSupportedException are local-store operations this backend class
        /// does not provide; callers holding this class must not invoke them.
        /// </summary>
        public Task<SceneAssetModifications> LoadAllApplicablePropertyChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, long lastSynced)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns an empty list without contacting the server.
        /// </summary>
        public Task<List<RmpTexture>> CreateSceneAssetRmpTextures(TeamId teamId, ProjectId projectId, SceneId sceneId,
            AssetId assetId, RmpAsset parentRmp, List<List<EntityTypes.Texture.Texture>> materialComponentTextures)
        {
            return Task.FromResult(new List<RmpTexture>());
        }

        /// <summary>
        /// Downloads the texture to a local path first and checks the file's MD5 against the
        /// expected value before reading it. A mismatch throws PersistenceLayerException instead of
        /// returning the bytes.
        /// </summary>
        public async Task<byte[]> LoadTextureData(AssetId assetId, string textureId, string name, string md5)
        {
            var texturePath = await _session.DownloadTexture(assetId, textureId, name);

            // The two checksums are compared as plain strings, so the caller's md5 must use the
            // same text form (case, encoding) that GetMd5 produces.
            if (_localTextureLibrary.GetMd5(texturePath) != md5)
            {
                throw new PersistenceLayerException("Downloaded texture md5: " + _localTextureLibrary.GetMd5(texturePath) + ", expected: " + md5);
            }

            // Returns the downloaded file's bytes; the file at texturePath is not removed here.
            return await Entities.Abstractions.Helper.IO.IOHelper.ReadFileBytesAsync(texturePath);
        }

        /// <summary>
        /// Hands the texture record and its local file to the session and returns the record the
        /// session creates.
        /// </summary>
        public async Task<RmpTexture> CreateRmpTextureEntryFromRecord(RmpTexture rmpTexture, string localPathToFile)
        {
            return await _session.CreateSceneTextureAssetV2(rmpTexture, localPathToFile);
        }

        /// <summary>
        /// Copies every field of the asset into an input, but forces is_deleted to true and
        /// replaces last_modified. Deletion is therefore an update of the record, not a removal.
        /// </summary>
        public async Task MarkRmpAssetAsDeleted(RmpAsset rmpAsset, long lastModified)
        {
            await _session.UpdateAsset(new RmpAssetInput
            {
                team_id    = rmpAsset.team_id,
                project_id = rmpAsset.project_id,
                scene_id   = rmpAsset.scene_id,
                asset_id   = rmpAsset.asset_id,
                name       = rmpAsset.name,
                asset_type = rmpAsset.asset_type,
                folder_id  = rmpAsset.folder_id,
                is_deleted = true,

                clip_subtype    = rmpAsset.clip_subtype,
                folder_path     = rmpAsset.folder_path,
                created_at      = rmpAsset.created_at,
                last_modified   = lastModified
            }, true);
        }

        public Task MarkRmpAssetsUpdated(List<RmpAsset> rmpAssets, long lastModified)
        {
            throw new NotSupportedException();
        }

        public Task MarkAsNewIfApplicable()
        {
            throw new NotSupportedException();
        }
        #endregion
        public Task<SceneAssetModifications> LoadInProgressSceneAssetsModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            throw new NotSupportedException();
        }

        public Task AddSceneAssetModifications(RmpAsset rmpAsset, long localSyncTimestamp, long serverSyncTimestamp, SceneAssetModifications pendingLocalAssetModifications, SceneAssetSyncedModifications onlineModifications)
        {
            throw new NotSupportedException();
        }

        public Task UpdateSceneAssetsModificationsStatuses(IEnumerable<AssetModificationSyncingStatus> items)
        {
            throw new NotSupportedException();
        }

        public Task<bool> IsNewScene()
        {
            throw new NotSupportedException();
        }

        public Task<bool> HasLocalData()
        {
            throw new NotSupportedException();
        }

        public Task<bool> IsSynced()
        {
            throw new NotSupportedException();
        }

        public Task SetSyncTimestamp(long timestamp)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Serializes the element in memory and passes the bytes, record and folder to the session.
        /// The session's task is returned as is, so its failures reach the caller unchanged.
        /// </summary>
        public Task<RmpAsset> CreateSceneAsset<T>(T sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, FolderId folderId, RmpAsset rmpAsset, IProgress<float> progressCallback = null) where T : class
        {
            var data = s_sceneAssetSerializer.Serialize(sceneElement);
            return _session.CreateSceneAssetIdAsset(rmpAsset, folderId, data, progressCallback);
        }

        /// <summary>
        /// Uploads a clip group as one blob for the group plus one blob per clip, in the order
        /// GetClips returns them, together with the dependency records. The created assets are then
        /// registered as a single group under groupId and the group's name.
        /// </summary>
        public async Task<RmpAssetGroup> CreateSceneAssetGroupAssets(ClipGroup sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, FolderId folderId,
            RmpAsset rmpAsset, List<RmpAsset> rmpDependencies, IProgress<float> progressCallback = null)
        {
            var data = s_sceneAssetSerializer.Serialize(sceneElement);

            var clips = new List<byte[]>();
            foreach (var clip in sceneElement.GetClips())
            {
                clips.Add(s_sceneAssetSerializer.Serialize(clip));
            }
            // With ConfigureAwait(false) the rest of the method may run on any thread, so nothing
            // after this await may rely on the caller's context.
            var rmpCreateAssets = await _session.UploadAndCreateRmpCreateAssets(rmpDependencies, rmpAsset, folderId, clips, data, progressCallback).ConfigureAwait(false);
            return await _session.CreateSceneRmpAssetGroupV2(teamId, projectId, sceneId, groupId, sceneElement.name, rmpCreateAssets.ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Only the scene id and the record reach the session; teamId and projectId are not passed
        /// on.
        /// </summary>
        public async Task DeleteAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAsset rmpAsset)
        {
            await _session.UpdateAsset(sceneId, rmpAsset, true);
        }

        /// <summary>
        /// Forwards teamId, sceneId, the record's group_id and the record itself; projectId is not
        /// sent.
        /// </summary>
        public async Task DeleteAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAssetGroup rmpAssetGroup)
        {
            await _session.UpdateAssetGroup(teamId, sceneId, rmpAssetGroup.group_id, rmpAssetGroup);
        }

        public Task<byte[]> ReadAssetFileBytes(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Delegates to the non-generic overload and casts with as. A payload of another type, or a
        /// null download, comes back as null rather than throwing.
        /// </summary>
        public async Task<T> LoadSceneAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null) where T : class
        {
            return await LoadSceneAsset(typeof(T), teamId, projectId, sceneId, assetId, progress) as T;

        }

        /// <summary>
        /// Downloads the stored bytes and deserializes them as the requested type. A null download
        /// is logged and returns null, which callers must handle.
        /// </summary>
        public async Task<object> LoadSceneAsset(Type type, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null)
        {
            var enlargedFileBytes = await _session.DownloadSceneAsset(teamId, projectId, sceneId, assetId, progress);

            if (enlargedFileBytes == null)
            {
                _logger.Error($"No scene data found for scene asset:{sceneId}");
                return null;
            }

            return s_sceneAssetSerializer.Deserialize(type, enlargedFileBytes);
        }

        public async Task<SceneData> LoadSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            // All three listings start before any await so they run concurrently. WhenAll then
            // waits for every one and faults if any of them faults.
            var loadSceneAssets = _session.ListSceneAssets(projectId, sceneId, true);
            var loadSceneAssetGroups = _session.ListAssetGroups(projectId, sceneId, true);
            var loadSceneTextureAssets = _session.ListSceneTextureAssets(teamId, sceneId, true);

            await Task.WhenAll(loadSceneAssets, loadSceneAssetGroups, loadSceneTextureAssets);

            var data = new SceneData();

            // These awaits only unwrap results of tasks that have already finished.
            data.sceneAssets.AddRange(await loadSceneAssets);
            data.sceneTextures.AddRange(await loadSceneTextureAssets);
            data.sceneAssetGroups.AddRange(await loadSceneAssetGroups);

            return data;
        }

        /// <summary>
        /// Forwards the texture's asset id and texture id with the given timestamp to
        /// UpdateTexture.
        /// </summary>
        public Task MarkTextureAssetDeleted(TeamId teamId, RmpTexture rmpTexture, long lastModified)
        {
            return _session.UpdateTexture(teamId, rmpTexture.asset_id, rmpTexture.texture_id, true, lastModified);
        }

        /// <summary>
        /// Maps every field one-to-one into an RmpAssetInput, unlike MarkRmpAssetAsDeleted, which
        /// overrides is_deleted and last_modified. A field added to RmpAsset must be added to both
        /// mappings or it is dropped on update.
        /// </summary>
        public async Task UpdateRmpAsset(RmpAsset assetToModify)
        {
            await _session.UpdateAsset(new RmpAssetInput
            {
                team_id     = assetToModify.team_id,
                project_id  = assetToModify.project_id,
                scene_id    = assetToModify.scene_id,
                asset_id    = assetToModify.asset_id,
                name        = assetToModify.name,
                asset_type  = assetToModify.asset_type,
                folder_id   = assetToModify.folder_id,
                is_deleted  = assetToModify.is_deleted,

                clip_subtype    = assetToModify.clip_subtype,
                folder_path     = assetToModify.folder_path,
                created_at      = assetToModify.created_at,
                last_modified   = assetToModify.last_modified
            }, true);
        }

        public async Task UpdateRmpAssetGroup(RmpAssetGroup rmpAssetGroup)
        {
            await _session.UpdateAssetGroup(rmpAssetGroup.team_id, rmpAssetGroup.scene_id, rmpAssetGroup.group_id, rmpAssetGroup);
        }

        public Task UpdateRmpTexture(RmpTexture rmpTexture)
        {
            throw new NotSupportedException();
        }

        public Task<SceneAssetModifications> LoadPendingSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fetches the changes made since lastSyncTimestamp. If the server sends changes_s3_url
        /// instead of an inline list, the gzipped JSON at that URL replaces change_list. Each
        /// property_data is base64 of serializer output and is decoded back into a
        /// SerializedPropertyChange. A change with no Index gets 0.
        /// </summary>
        public async Task<SceneAssetModifications> LoadSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, long lastSyncTimestamp)
        {
            RmpAssetChanges assetChanges = await _session.LoadSceneAssetChanges(teamId, projectId, sceneId, assetId, lastSyncTimestamp);

            if (!string.IsNullOrWhiteSpace(assetChanges.changes_s3_url))
            {
                byte[] jsonChangesBytes = await DownloadAndGzipDecompress(assetChanges.changes_s3_url);
                assetChanges.change_list = JsonConvert.DeserializeObject<List<RmpAssetChange>>(Encoding.UTF8.GetString(jsonChangesBytes));
            }
            // The returned lastSyncTimestamp is the server's last_server_ts, not the timestamp
            // passed in.
            var changes = new SceneAssetModifications
            {
                lastSyncTimestamp = assetChanges.last_server_ts
            };

            foreach (var change in assetChanges.change_list)
            {
                var serializedPropertyChange = Convert.FromBase64String(change.property_data);
                changes.assetChanges.Add(new SceneAssetModification(change.id, change.client_ts, change.Index.GetValueOrDefault(), change.server_ts, s_sceneAssetSerializer.Deserialize<SerializedPropertyChange>(serializedPropertyChange)));
            }
            return changes;
        }

        public Task AddSceneAssetModifications(RmpAsset rmpAsset, List<SceneAssetModification> sceneAssetModifications, long timestampInMilliseconds)
        {
            throw new NotSupportedException();
        }
        
        public Task AddSceneAssetModifications(List<AssetModifications> assetsModifications, long timestampInMilliseconds)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Turns each local modification into an input, pushes the batch to the server and returns
        /// the server's resulting change list with its last server timestamp.
        /// </summary>
        public async Task<SceneAssetSyncedModifications> SyncSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> sceneAssetModifications, long lastSyncedTimestamp)
        {
            var changeList = new List<RmpAssetChangeInput>();

            foreach (var assetChange in sceneAssetModifications)
            {
                // The serialized bytes are base64-encoded so they travel as text in the JSON
                // request.
                var serializedPropertyChange = s_sceneAssetSerializer.Serialize(assetChange.propertyChange);
                changeList.Add(new RmpAssetChangeInput
                {
                    Id = assetChange.id,
                    Index = assetChange.Index,
                    property_path = assetChange.propertyChange.path,
                    property_data = Convert.ToBase64String(serializedPropertyChange),
                    client_ts = assetChange.timestamp
                });
            }

            RmpAssetChanges result;
            // Up to 100 changes go inline in the request. At 101 or more, the list is serialized
            // to JSON, gzipped and PUT to a signed URL, and only the URL goes to the sync call.
            // For example, 100 changes take the first branch and 101 take the second.
            if (changeList.Count <= 100)
            {
                result = await _session.SyncSceneAssetChanges(teamId, projectId, sceneId, assetId, changeList, lastSyncedTimestamp).ConfigureAwait(false);
            }
            else
            {
                var serializedChanges = JsonConvert.SerializeObject(changeList);
                var serializedBytes = Encoding.UTF8.GetBytes(serializedChanges);
                // The order matters: the signed URL must be fetched first, and the upload must
                // finish before SyncSceneAssetChanges refers to it.
                var uploadUrl = await _session.GetSignedUploadUrlAssetChanges(teamId, projectId, sceneId, assetId).ConfigureAwait(false);
                await GzipCompressAndUploadData(uploadUrl, serializedBytes).ConfigureAwait(false);
                result = await _session.SyncSceneAssetChanges(teamId, projectId, sceneId, assetId, uploadUrl, lastSyncedTimestamp).ConfigureAwait(false);
            }


            // The response may carry its change list by URL, just as in the load path.
            if (!string.IsNullOrWhiteSpace(result.changes_s3_url))
            {
                byte[] jsonChangesBytes = await DownloadAndGzipDecompress(result.changes_s3_url).ConfigureAwait(false);
                result.change_list = JsonConvert.DeserializeObject<List<RmpAssetChange>>(Encoding.UTF8.GetString(jsonChangesBytes));
            }

            // A null list after both sources is treated as a failure, not as zero changes; an
            // empty list is accepted.
            if (result.change_list == null)
            {
                throw new InvalidOperationException("Failed to fetch changes from server");
            }

            var syncedModifications = new SceneAssetSyncedModifications(result.last_server_ts, null);
            // Uses the same decoding as LoadSceneAssetModifications: base64 to bytes, then
            // deserialized, with a missing Index becoming 0.
            foreach (var change in result.change_list)
            {
                var serializedPropertyChange = Convert.FromBase64String(change.property_data);
                syncedModifications.assetChanges.Add(new SceneAssetModification(change.id, change.client_ts, change.Index.GetValueOrDefault(), change.server_ts, s_sceneAssetSerializer.Deserialize<SerializedPropertyChange>(serializedPropertyChange)));
            }
            return syncedModifications;
        }

        public Task UpdateSyncTimestamp(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> assetModifications, long syncTimestamp)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Takes the team id from the folder record, not from a separate argument.
        /// </summary>
        public Task<RmpAsset> CreateFolderAsset(RmpAsset folderRmpAsset, string folderName, string folderPath, FolderCategory folderCategory)
        {
            return _session.CreateFolderAsset(folderRmpAsset.team_id, folderName, folderPath, folderCategory, folderRmpAsset, true);
        }

        public Task<List<RmpSceneAssetBase>> SceneSyncing_LoadLocalModifiedSceneAssets()
        {
            throw new NotSupportedException();
        }

        public Task<List<SyncingSceneItem>> GetModifiedSceneAssets(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a group from asset ids that already exist, without uploading anything, unlike
        /// CreateSceneAssetGroupAssets.
        /// </summary>
        public Task<RmpAssetGroup> CreateSceneAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, string name, AssetId[] assetIds, long lastModified)
        {
            return _session.CreateSceneRmpAssetGroup(teamId, projectId, sceneId, groupId, name, assetIds, lastModified);
        }

        #region Util

        /// <summary>
        /// Streams the data through gzip straight into the PUT body. The inner using disposes the
        /// GZipStream first, so its trailing bytes are written into the body before the request
        /// stream closes.
        /// </summary>
        private static async Task GzipCompressAndUploadData(string url, byte[] data)
        {
            var httpRequest = WebRequest.Create(url) as HttpWebRequest;
            httpRequest.Method = "PUT";
            using (var clientStream = await httpRequest.GetRequestStreamAsync().ConfigureAwait(false))
            {
                using (var gZipStream = new GZipStream(clientStream, CompressionMode.Compress))
                {
                    gZipStream.Write(data, 0, data.Length);
                }
            }
            // The response is requested only after the body stream is closed, and its status is
            // then checked by EnsureSuccessStatusCode.
            var works = await httpRequest.GetResponseAsync().ConfigureAwait(false);
            using (var response = works as HttpWebResponse)
            {
                await response.EnsureSuccessStatusCode().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the whole response through a gzip decompressor into memory, so the body at the URL
        /// must be gzip-compressed. Callers then decode the bytes as UTF-8 JSON.
        /// </summary>
        private static async Task<byte[]> DownloadAndGzipDecompress(string url)
        {
            var httpRequest = WebRequest.Create(url) as HttpWebRequest;
            httpRequest.Method = "GET";
            var resultStream = new MemoryStream();
            var stream = await httpRequest.GetResponseAsync().ConfigureAwait(false);

            using (var httpResponse = stream as HttpWebResponse)
            {
                using (var dataStream = httpResponse.GetResponseStream())
                {
                    using (var zipStream = new GZipStream(dataStream, CompressionMode.Decompress))
                    {
                        await zipStream.CopyToAsync(resultStream).ConfigureAwait(false);
                    }
                }
            }
            // ToArray returns only the bytes written, not the stream's spare buffer capacity.
            return resultStream.ToArray();
        }
        #endregion

    }
}
