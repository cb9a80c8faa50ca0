/*
 * Loads one scene from an IScenePersistence store, turns it into a World, and keeps the cached
 * SceneData lists in step as assets, groups, folders and textures are created, updated or
 * soft-deleted. LoadSceneData fills _sceneData once, and most write methods assume that has
 * already happened. LoadWorld splits the live asset records by type and runs the hierarchy, take,
 * live-action and clip-group loaders concurrently into one shared map from record to element.
 * Write methods call persistence first, then mirror the result into _sceneData. They then raise
 * onSceneAssetAdded or a delete event, plus onSyncRequested when raiseSync is true. Deletes and
 * modification marking are serialized through the shared async lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper;
using Entities.Abstractions.Helper.IO;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Connection;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Persistence.Texture;
using EntityMathematics;
using EntityTypes;
using EntityTypes.Folders;
using EntityTypes.Texture;
using MessagePack;
using Jalvorix.Configuration;
using JalvorixTeams.Async;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Syncing;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.FileAPI.Scene
{
    public class SceneAPI : ProgressionAPI, IDisposable
    {
        /// <summary>
        /// Raised after a successful write when the caller passed raiseSync; the arguments carry
        /// the team, project and scene ids, and for per-asset updates also the asset id.
        /// </summary>
        public event EventHandler<RaiseSyncEventArgs> onSyncRequested;
        /// <summary>
        /// Raised after an asset record reaches _sceneData; for folders the element in the
        /// arguments is null.
        /// </summary>
        public event EventHandler<SceneAssetEventArgs> onSceneAssetAdded;
        public event EventHandler<RmpAsset> onSceneAssetDeleted;
        public event EventHandler<RmpAssetGroup> onSceneAssetGroupAdded;
        public event EventHandler<AssetId> onSceneAssetGroupDeleted;
        /// <summary>
        /// Raised only through RaiseRemoteChangesDetected; nothing in this class detects remote
        /// changes itself.
        /// </summary>
        public event EventHandler RemoteChangesDetected;

        /// <summary>
        /// Handed out by Lock(). DeleteSceneAsset holds it around soft-deletion, and
        /// AddSceneAssetModifications holds it around marking assets updated, so those persistence
        /// writes never interleave with each other.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();
        private readonly ILogger _logger;
        private readonly IScenePersistence _scenePersistence;
        private readonly LocalTextureLibrary _localTextureLibrary;
        /// <summary>
        /// Stamped as created_by on every record built by GetSceneElementsRmpAsset; it keeps its
        /// default value until SetUserId is called.
        /// </summary>
        private UserId _userId;
        /// <summary>
        /// When true, LoadWorld reads takes as light proxy clips through LazyLoadWorldTakes instead
        /// of fully deserializing them.
        /// </summary>
        private readonly bool _useLazyLoad;
        /// <summary>
        /// Null until LoadSceneData succeeds, then reused for the lifetime of the instance. Methods
        /// that dereference it with ! require a prior load.
        /// </summary>
        private SceneData? _sceneData;

        public TeamId TeamId { get; }
        public ProjectId ProjectId { get; }
        public SceneId SceneId { get; }

        public SceneAPI(ILogger logger, TeamId teamId, ProjectId projectId, SceneId sceneId, IScenePersistence scenePersistence, LocalTextureLibrary localTextureLibrary)
        {
            _logger = logger.ForContext<SceneAPI>();
            TeamId = teamId;
            ProjectId = projectId;
            SceneId = sceneId;
            _scenePersistence = scenePersistence;
            _localTextureLibrary = localTextureLibrary;
            // The setting is read once here, so changing it later has no effect on an existing
            // instance.
            _useLazyLoad = SettingsManager.Current.GetValue("Experimental.UseLazyLoad", false);
        }

        public void Dispose()
        {
            // Only the persistence passed to the constructor is disposed; the texture library is
            // left to its owner.
            _scenePersistence.Dispose();
        }

        public void RaiseRemoteChangesDetected()
        {
            RemoteChangesDetected?.Invoke(this, EventArgs.Empty);
        }


        internal void SetUserId(UserId userId)
        {
            _userId = userId;
        }

        /// <summary>
        /// Progress reaches 0.01 before the scene data load and 0.03 after it. After that each
        /// concurrent loader reports on its own scale from its own base value (hierarchy 0.2,
        /// actions 0.3, takes 0.4, clip groups 0.5).
        /// </summary>
        public async Task<LoadedSceneData> LoadWorld(IProgress<float>? progress)
        {
            LoadedSceneData loadedSceneData = new LoadedSceneData();
            World sceneWorld = new World();

            float overallProgress = 1f / 100f;
            progress?.Report(overallProgress);
            // LoadSceneData returns the cached _sceneData on later calls, so a second LoadWorld
            // rebuilds the world from the same records without reading persistence again.
            await LoadSceneData(TeamId, ProjectId, SceneId);
            progress?.Report(overallProgress += 2f / 100f);

            // Soft-deleted records are dropped here, so none of the loaders below ever see them.
            List<RmpAsset> rmpAssetList = _sceneData.sceneAssets.FindAll(x => !x.is_deleted);

            //we cannot load rmp-assets which are part of an assetgroup since we need to restore the group as whole!
            List<RmpAsset> assetsInGroup = IsolateRmpAssetsInAssetGroupsFromAssetList(_sceneData.sceneAssetGroups, rmpAssetList);
            // Grouped records are removed by the same object references that were isolated, so
            // they reach only LoadWorldClipGroups and are never loaded twice.
            rmpAssetList = rmpAssetList.Except(assetsInGroup).ToList();

            // Shared by all loaders. LoadSceneFolders fills it first, synchronously; the four
            // tasks below then add to it concurrently. Adding through IDictionary.Add throws if a
            // record is already present, and folders are stored with null values.
            ConcurrentDictionary<RmpAsset, ISceneElement> assetToSceneElement = new ConcurrentDictionary<RmpAsset, ISceneElement>();
            LoadSceneFolders(rmpAssetList.FindAll(a => a.AssetType == RmpAssetType.folder), ProjectId, assetToSceneElement, progress);
            // HasFlag treats RmpAssetType.scene as a mask, so a record qualifies when all bits of
            // its type are contained in that value.
            Task worldHierarchyTask = LoadWorldHierarchy(sceneWorld, rmpAssetList.FindAll(a => RmpAssetType.scene.HasFlag(a.AssetType)), assetToSceneElement, progress);
            Task takesTask = _useLazyLoad
                ? LazyLoadWorldTakes(sceneWorld, rmpAssetList.FindAll(a => a.AssetType == RmpAssetType.take), assetToSceneElement, progress)
                : LoadWorldTakes(sceneWorld, rmpAssetList.FindAll(a => a.AssetType == RmpAssetType.take), assetToSceneElement, progress);
            Task liveActionTask = LoadWorldActions(sceneWorld, rmpAssetList.FindAll(a => a.AssetType == RmpAssetType.live_action), assetToSceneElement, progress);
            // The grouped records come from the already filtered list, and the group-record map
            // inside loadedSceneData is filled in place by this loader.
            Task clipGroupsTask =
                LoadWorldClipGroups(sceneWorld, _sceneData.sceneAssetGroups, assetsInGroup, loadedSceneData.clipGroupAssetIdToRmpAssetGroup, assetToSceneElement, progress);

            // All four loaders run concurrently; if any of them throws, the await rethrows and no
            // LoadedSceneData is returned.
            await Task.WhenAll(worldHierarchyTask, takesTask, liveActionTask, clipGroupsTask);
            // Copied into a plain Dictionary so the result no longer exposes the concurrent type.
            loadedSceneData.assetToSceneElement = assetToSceneElement.ToDictionary(x => x.Key, x => x.Value);

            // Material textures are pointed at local library files before the world-wide
            // OnDeserialize runs, and only after every loader has finished adding entities and
            // clips.
            UpdateToLocalTextures(sceneWorld);
            sceneWorld.OnDeserialize();
            loadedSceneData.world = sceneWorld;
            return loadedSceneData;
        }

        /// <summary>
        /// Visits every entity below each root, including the root itself through the hierarchy
        /// enumerator, and rewrites each material component's textures to local paths where the
        /// library holds them.
        /// </summary>
        private void UpdateToLocalTextures(World sceneWorld)
        {
            for (int i = 0; i < sceneWorld.RootEntities.Count; i++)
            {
                using (IEnumerator<Entity> allObjects = new AllEntitiesInHierarchyEnumerable(sceneWorld.RootEntities[i]).GetEnumerator())
                {
                    while (allObjects.MoveNext())
                    {
                        List<Entities.Components.Material.MaterialComponent>? allMaterials = allObjects.Current!.GetComponents<Entities.Components.Material.MaterialComponent>();
                        // A null component list compares as false here, so entities without
                        // materials are skipped.
                        if (allMaterials?.Count > 0)
                        {
                            foreach (Entities.Components.Material.MaterialComponent material in allMaterials)
                            {
                                UpdateTexturesToLocal(material);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Once a result is cached, later calls return it whatever ids are passed; the ids matter
        /// only for the first successful load.
        /// </summary>
        internal async Task<SceneData> LoadSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            return _sceneData ?? (_sceneData = await _scenePersistence.LoadSceneData(teamId, projectId, sceneId));
        }

        /// <summary>
        /// Selects records never synced (localSyncTimestamp 0, tagged NewAssets) or changed since
        /// their last sync (last_modified greater than localSyncTimestamp, tagged ExistingAssets).
        /// Example: localSync 100 and last_modified 150 gives ExistingAssets; localSync 0 gives
        /// NewAssets. Deleted records are not filtered out, and soft deletion bumps last_modified,
        /// so deletions also show up here.
        /// </summary>
        internal static Task<List<SyncingSceneItem>> GetModifiedSceneAssets(SceneData sceneData)
        {
            if (sceneData == null) throw new ArgumentNullException(nameof(sceneData));
            // The work is synchronous; the Task only wraps the finished list.
            return Task.FromResult(sceneData.sceneAssets.FindAll(rmpAsset => rmpAsset.localSyncTimestamp == 0L || rmpAsset.last_modified > rmpAsset.localSyncTimestamp)
                .Select(rmpAsset => new SyncingSceneItem(rmpAsset, SyncItemStatus.Pending, rmpAsset.localSyncTimestamp == 0L ? SyncPairStatus.NewAssets : SyncPairStatus.ExistingAssets))
                .ToList());
        }
        /// <summary>
        /// Builds a fresh record with a new AssetId and the current time, then hands it to the
        /// record-based overload.
        /// </summary>
        internal Task<RmpAsset> CreateSceneAsset<T>(T sceneAsset, FolderId folderId, RmpAssetType assetType, bool raiseSync = true, RmpAssetSubType assetSubType = RmpAssetSubType.@internal, IProgress<float>? progressCallback = null)
            where T : ISceneElement
        {
            RmpAsset rmpAssetSceneElement = GetSceneElementsRmpAsset(sceneAsset, folderId, assetType, assetSubType);
            return CreateSceneAsset(rmpAssetSceneElement, sceneAsset, folderId, raiseSync, progressCallback);
        }

        /// <summary>
        /// Builds one take record per clip, with the empty folder id, plus one record for the group
        /// itself. These are persisted together as an asset group whose assets list is read as
        /// takes first, in clip order, followed by the group record last.
        /// </summary>
        internal async Task<RmpAssetGroup> CreateSceneClipGroupAssets(ClipGroup sceneAsset, string groupId, FolderId folderId, RmpAssetType assetType, bool raiseSync = true, RmpAssetSubType assetSubType = RmpAssetSubType.@internal,
            IProgress<float>? progressCallback = null)
        {
            List<RmpAsset> rmpAssetTakes = new List<RmpAsset>();
            foreach (AnimationClip clip in sceneAsset.GetClips())
            {
                rmpAssetTakes.Add(GetSceneElementsRmpAsset(clip, FolderId.EmptyFolderId, RmpAssetType.take, RmpAssetSubType.@internal));
            }

            RmpAsset rmpAssetClipGroup = GetSceneElementsRmpAsset(sceneAsset, folderId, assetType, assetSubType);

            sceneAsset.SetIsSyncing(true);
            RmpAssetGroup rmpAssetGroup = await _scenePersistence.CreateSceneAssetGroupAssets(sceneAsset, TeamId, ProjectId, SceneId, groupId, folderId, rmpAssetClipGroup, rmpAssetTakes, progressCallback);
            // Copies server results back by index into the local take records, stopping before the
            // last entry. Example: 3 clips give 4 assets; indices 0–2 are takes and index 3 (^1)
            // is the group record.
            for (int i = 0; i < rmpAssetGroup.assets.Count - 1; i++)
            {
                rmpAssetTakes[i].UpdateFrom(rmpAssetGroup.assets[i]);
            }

            rmpAssetClipGroup.UpdateFrom(rmpAssetGroup.assets[^1]);
            sceneAsset.SetSyncingComplete();

            // Every record of the group, takes and group alike, joins sceneAssets, and the group
            // joins sceneAssetGroups. This requires _sceneData to be loaded.
            _sceneData!.sceneAssets.AddRange(rmpAssetGroup.assets);
            _sceneData.sceneAssetGroups.Add(rmpAssetGroup);
            // Take events pair each clip with the persisted record at the same index. The group
            // event below uses the local group record after UpdateFrom.
            for (var i = 0; i < rmpAssetTakes.Count; i++)
                onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(sceneAsset.GetClips()[i], rmpAssetGroup.assets[i]));

            onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(sceneAsset, rmpAssetClipGroup));
            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(TeamId, ProjectId, SceneId));
            }

            return rmpAssetGroup;
        }

        /// <summary>
        /// Dispatches on the runtime type in a fixed order: Entity, BaseClip, BaseLiveAction, then
        /// ClipGroup. The first match wins, and any other ISceneElement throws
        /// NotSupportedException.
        /// </summary>
        internal async Task<RmpAsset> CreateSceneAsset<T>(RmpAsset rmpAsset, T sceneAsset, FolderId folderId, bool raiseSync = true, IProgress<float>? progressCallback = null) where T : ISceneElement
        {
            if (sceneAsset is Entity entity)
            {
                //SceneTextures BEGIN
                if (raiseSync)
                {
                    // Texture records are created first, and only when raiseSync is true.
                    // CreateTexturesFromMaterial rewrites the entity's material texture entries to
                    // library paths, so the entity handed to persistence next already holds those
                    // entries.
                    await CreateSceneTextureAssetsInternal(rmpAsset, entity);
                }

                //SceneTextures END
                return await CreateSceneAssetInternal(rmpAsset, entity, folderId, raiseSync, progressCallback);
            }

            if (sceneAsset is BaseClip clip)
            {
                return await CreateSceneAssetInternal(rmpAsset, clip, folderId, raiseSync, progressCallback);
            }

            if (sceneAsset is BaseLiveAction action)
            {
                return await CreateSceneAssetInternal(rmpAsset, action, folderId, raiseSync, progressCallback);
            }

            if (sceneAsset is ClipGroup clipGroup)
            {
                return await CreateSceneAssetInternal(rmpAsset, clipGroup, folderId, raiseSync, progressCallback);
            }

            throw new NotSupportedException($"SceneElement explicitly type not recognized. Type:{sceneAsset.GetType()}");
        }

        /// <summary>
        /// Collects one texture list per material that has at least one texture, across the whole
        /// hierarchy under the entity. Persistence turns these into texture records, which are
        /// appended to the cached sceneTextures. The persistence call is made even when no material
        /// contributed a list.
        /// </summary>
        private async Task CreateSceneTextureAssetsInternal(RmpAsset entityRmpAsset, Entity targetEntity)
        {
            List<List<Texture>> texturesFromMaterial = new List<List<Texture>>();
            foreach (Entity entityInHierarchy in new AllEntitiesInHierarchyEnumerable(targetEntity))
            {
                List<Entities.Components.Material.MaterialComponent>? materialComponents = entityInHierarchy.GetComponents<Entities.Components.Material.MaterialComponent>();
                if (materialComponents == null) continue;
                foreach (Entities.Components.Material.MaterialComponent materialComponent in materialComponents)
                {
                    if (materialComponent.textures != null && materialComponent.textures.Count != 0)
                    {
                        texturesFromMaterial.Add(CreateTexturesFromMaterial(_localTextureLibrary, materialComponent, entityRmpAsset.team_id, entityRmpAsset.project_id, entityRmpAsset.scene_id, entityRmpAsset.asset_id));
                    }
                }
            }

            List<RmpTexture> sceneTextures = _sceneData!.sceneTextures;
            List<RmpTexture> createdRmpTextures = await _scenePersistence.CreateSceneAssetRmpTextures(entityRmpAsset.team_id, entityRmpAsset.project_id, entityRmpAsset.scene_id, entityRmpAsset.asset_id, entityRmpAsset, texturesFromMaterial);
            sceneTextures.AddRange(createdRmpTextures);
        }

        /// <summary>
        /// Progress reaches 0.1 before validation, 0.3 once a local file exists and 1 after the
        /// record is stored. The md5, texture_id and name must all be non-blank.
        /// </summary>
        internal async Task CreateTexture(RmpTexture assetToCreate, byte[] textureData, IProgress<float> progressCallback = null)
        {
            progressCallback?.Report(.1f);
            if (assetToCreate == null) throw new ArgumentNullException(nameof(assetToCreate));
            if (string.IsNullOrWhiteSpace(assetToCreate.md5)) throw new ArgumentException("md5 is empty or null");
            if (string.IsNullOrWhiteSpace(assetToCreate.texture_id)) throw new ArgumentException("texture_id is empty or null");
            if (string.IsNullOrWhiteSpace(assetToCreate.name)) throw new ArgumentException("No filename in texture asset");

            // A library file with the same md5 is reused, so the received bytes are written out
            // only when the library has no copy yet.
            string localTextureFilePath = _localTextureLibrary.GetLocalTexturePath(assetToCreate.md5);
            if (string.IsNullOrWhiteSpace(localTextureFilePath))
            {
                //write to local temp file system
                string textureFileName = Path.GetFileName(assetToCreate.name);
                // Path.GetFileName keeps only the last segment, so a name like "dir/sub/a.png"
                // becomes "a.png" in the temp folder. Names that reduce to nothing, "." or ".."
                // are rejected.
                if (string.IsNullOrWhiteSpace(textureFileName) || textureFileName == "." || textureFileName == "..") throw new ArgumentException("No filename in texture asset");
                localTextureFilePath = Path.Combine(Path.GetTempPath(), textureFileName);
                IOHelper.WriteAllBytes(localTextureFilePath, textureData);
                // The temp file is registered in the library, and the path the library returns
                // replaces the temp path for the record.
                localTextureFilePath = _localTextureLibrary.AddTextureFileToLibrary(localTextureFilePath, true, true);
            }

            progressCallback?.Report(.3f);
            // Setting the local sync time to last_modified makes GetModifiedSceneAssets-style
            // checks treat the texture as already synced.
            assetToCreate.localSyncTimestamp = assetToCreate.last_modified;
            
            RmpTexture rmpTexture = await _scenePersistence.CreateRmpTextureEntryFromRecord(assetToCreate, localTextureFilePath);
            _sceneData!.sceneTextures.Add(rmpTexture);
            progressCallback?.Report(1f);
        }

        /// <summary>
        /// Requires loaded scene data and an asset id not already in sceneAssets. The element is
        /// flagged as syncing only around the persistence call.
        /// </summary>
        private async Task<RmpAsset> CreateSceneAssetInternal<T>(RmpAsset rmpAsset, T sceneAsset, FolderId folderId, bool raiseSync, IProgress<float>? progressCallback = null) where T : SceneElement
        {
            if (_sceneData == null) throw new InvalidOperationException("Scene data not loaded.");
            if (_sceneData.sceneAssets.Any(x => x.asset_id == rmpAsset.asset_id)) throw new InvalidOperationException($"Asset with Id: {rmpAsset.asset_id}, already exists");

            sceneAsset.SetIsSyncing(true);
            RmpAsset createdRmpAsset = await _scenePersistence.CreateSceneAsset(sceneAsset, rmpAsset.team_id, rmpAsset.project_id, rmpAsset.scene_id, folderId, rmpAsset, progressCallback);
            // Server-assigned fields are copied back into the caller's record. The returned
            // object, not the caller's, is what enters sceneAssets and the events.
            rmpAsset.UpdateFrom(createdRmpAsset);
            sceneAsset.SetSyncingComplete();

            _sceneData.sceneAssets.Add(createdRmpAsset);

            onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(sceneAsset, createdRmpAsset));
            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(rmpAsset.team_id, rmpAsset.project_id, rmpAsset.scene_id));
            }

            return createdRmpAsset;
        }

        /// <summary>
        /// Soft-deletes: persistence marks the record first, and only after that succeeds are the
        /// in-memory flag and last_modified updated, all under the lock. A null timestamp means
        /// now. Events fire after the lock is released. Any exception, including one from an event
        /// handler, is logged and rethrown, so true is returned only on full success.
        /// </summary>
        internal async Task<bool> DeleteSceneAsset(RmpAsset sceneAsset, long? timestamp = default, bool raiseSync = true)
        {
            if (sceneAsset == null) throw new ArgumentNullException(nameof(sceneAsset));

            try
            {
                using (await Lock())
                {
                    long lastModified = timestamp ?? SyncingHelper.GetUnixNow();

                    //Mark direct
                    await _scenePersistence.MarkRmpAssetAsDeleted(sceneAsset, lastModified);
                    sceneAsset.SetDeleted(true);
                    sceneAsset.last_modified = lastModified;
                }

                onSceneAssetDeleted?.Invoke(this, sceneAsset);
                if (raiseSync)
                {
                    onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(sceneAsset.team_id, sceneAsset.project_id, sceneAsset.scene_id));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to delete asset for: '{scenePersistence}'", _scenePersistence.GetType().Name);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Unlike DeleteSceneAsset, the in-memory group is changed before persisting and rolled
        /// back to the old flag and timestamp if persistence throws. The group stays in
        /// sceneAssetGroups with is_deleted set, and the next load ignores such groups.
        /// </summary>
        internal async Task DeleteSceneAssetGroup(RmpAssetGroup sceneAssetGroup, AssetId assetId, bool raiseSync = true)
        {
            if (sceneAssetGroup == null) throw new ArgumentNullException(nameof(sceneAssetGroup));
            
            long oldLastModified = sceneAssetGroup.last_modified;

            sceneAssetGroup.SetDeleted(true);
            sceneAssetGroup.last_modified = SyncingHelper.GetUnixNow();
            try
            {
                await _scenePersistence.UpdateRmpAssetGroup(sceneAssetGroup);
            }
            catch (Exception)
            {
                sceneAssetGroup.SetDeleted(false);
                sceneAssetGroup.last_modified = oldLastModified;

                _logger.Error("Failed to delete asset-group for: '{scenePersistence}'", _scenePersistence.GetType().Name);
                throw;
            }

            // A null assetId suppresses only the deleted event; the group itself is still marked
            // deleted and a sync can still be raised.
            if (assetId != null!)
            {
                onSceneAssetGroupDeleted?.Invoke(this, assetId);
            }

            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(sceneAssetGroup.team_id, sceneAssetGroup.project_id, sceneAssetGroup.scene_id));
            }
        }

        /// <summary>
        /// Group ids must be unique within the cached groups, and scene data must be loaded. The
        /// sync event mixes this instance's TeamId with the project and scene of the stored group.
        /// </summary>
        internal async Task<RmpAssetGroup> CreateSceneAssetGroup(string groupId, string name, AssetId[] assetIds, long timestamp, bool raiseSync = true)
        {
            if (_sceneData == null) throw new InvalidOperationException("Scene data not loaded.");
            if (_sceneData.sceneAssetGroups.Any(x => x.group_id == groupId)) throw new InvalidOperationException("AssetGroup with Id: " + groupId + ", already exists");

            RmpAssetGroup assetGroup = await _scenePersistence.CreateSceneAssetGroup(TeamId, ProjectId, SceneId, groupId, name, assetIds, timestamp);
            _sceneData.sceneAssetGroups.Add(assetGroup);

            onSceneAssetGroupAdded?.Invoke(this, assetGroup);
            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(TeamId, assetGroup.project_id, assetGroup.scene_id));
            }

            return assetGroup;
        }

        /// <summary>
        /// Adds the persisted folder record to sceneAssets. No scene element exists for a folder,
        /// so the event carries null.
        /// </summary>
        public async Task<RmpAsset> CreateFolderAsset(string folderName, string folderPath, FolderCategory folderCategory, RmpAsset folderRmpAsset, bool raiseSync)
        {
            RmpAsset sceneFolderRmpAsset = await _scenePersistence.CreateFolderAsset(folderRmpAsset, folderName, folderPath, folderCategory);
            _sceneData!.sceneAssets.Add(sceneFolderRmpAsset);
            onSceneAssetAdded?.Invoke(this, new SceneAssetEventArgs(null, sceneFolderRmpAsset));

            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(sceneFolderRmpAsset.team_id, sceneFolderRmpAsset.project_id, sceneFolderRmpAsset.scene_id));
            }

            return sceneFolderRmpAsset;
        }

        /// <summary>
        /// The folder and a fresh last_modified are set before persisting and both are restored if
        /// persistence throws, so the record never keeps a change that was not stored.
        /// </summary>
        public async Task UpdateRmpAssetFolderId(RmpAsset rmpAsset, FolderId folderId, bool raiseSync = true)
        {
            FolderId oldFolderId = rmpAsset.folder_id;
            long oldLastModified = rmpAsset.last_modified;
            try
            {
                rmpAsset.folder_id = folderId;
                rmpAsset.last_modified = SyncingHelper.GetUnixNow();
                await _scenePersistence.UpdateRmpAsset(rmpAsset);
            }
            catch
            {
                rmpAsset.folder_id = oldFolderId;
                rmpAsset.last_modified = oldLastModified;
                throw;
            }

            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(rmpAsset.team_id, rmpAsset.project_id, rmpAsset.scene_id, assetId: rmpAsset.asset_id));
            }
        }

        /// <summary>
        /// Persists the record exactly as the caller left it; unlike UpdateRmpAssetFolderId,
        /// last_modified is not touched here.
        /// </summary>
        public async Task UpdateRmpAsset(RmpAsset rmpAsset, bool raiseSync = true)
        {
            await _scenePersistence.UpdateRmpAsset(rmpAsset);
            if (raiseSync)
            {
                onSyncRequested?.Invoke(this, new RaiseSyncEventArgs(rmpAsset.team_id, rmpAsset.project_id, rmpAsset.scene_id, assetId: rmpAsset.asset_id));
            }
        }

        /// <summary>
        /// Persists only; no sync event is raised for textures.
        /// </summary>
        public async Task UpdateRmpTexture(RmpTexture rmpTexture)
        {
            await _scenePersistence.UpdateRmpTexture(rmpTexture);
        }

        /// <summary>
        /// Persists the group as it stands and raises no events.
        /// </summary>
        public Task SceneSyncing_UpdateRmpAssetGroup(RmpAssetGroup rmpAssetGroup)
        {
            return _scenePersistence.UpdateRmpAssetGroup(rmpAssetGroup);
        }

        /// <summary>
        /// Every change in the batch shares one timestamp, and its position idx in the list is
        /// stored with it, which is what tells apart entries written by the same call.
        /// </summary>
        public async Task AddSceneAssetModifications(List<Tuple<RmpAsset, SerializedPropertyChange>> changes, long timestampInMilliseconds, bool raiseSync = true)
        {
            List<AssetModifications> assetsModifications = changes
                .Select((t, idx) => new AssetModifications(asset: t.Item1, modification: new SceneAssetModification(timestampInMilliseconds, idx, t.Item2))).ToList();

            await _scenePersistence.AddSceneAssetModifications(assetsModifications, timestampInMilliseconds);

            // One entry per asset, so several changes to one record give one marking and one sync
            // event. Example: 3 changes to A and 1 to B give 2 assets and 2 events.
            List<RmpAsset> updatedAssets = assetsModifications.Select(x => x.Asset).Distinct().ToList();
            using (await Lock())
            {
                await _scenePersistence.MarkRmpAssetsUpdated(updatedAssets, timestampInMilliseconds);
            }

            // Handlers are checked once, then one sync event is raised per updated asset, each
            // carrying that asset's id.
            if (raiseSync && onSyncRequested != null)
            {
                foreach (RmpAsset updatedAsset in updatedAssets)
                {
                    onSyncRequested(this, new RaiseSyncEventArgs(updatedAsset.team_id, updatedAsset.project_id, updatedAsset.scene_id, assetId: updatedAsset.asset_id));
                }
            }
        }

        internal async Task<SceneAssetSyncedModifications> SyncSceneAssetModifications(AssetId assetId, List<SceneAssetModification> sceneAssetModifications, long lastSynced)
        {
            // Thin pass-through scoped to this instance's team, project and scene.
            return await _scenePersistence.SyncSceneAssetModifications(TeamId, ProjectId, SceneId, assetId, sceneAssetModifications, lastSynced);
        }

        internal Task<SceneAssetModifications> LoadPendingSceneAssetModifications(AssetId assetId)
        {
            return _scenePersistence.LoadPendingSceneAssetModifications(TeamId, ProjectId, SceneId, assetId);
        }

        internal Task<SceneAssetModifications> LoadSceneAssetModifications(AssetId assetId, long lastSynced)
        {
            // LazyLoadWorldTakes calls this with -1 as lastSynced when a proxy is fully loaded.
            return _scenePersistence.LoadSceneAssetModifications(TeamId, ProjectId, SceneId, assetId, lastSynced);
        }

        /// <summary>
        /// Unlike most members, the ids are taken from the caller rather than from this instance.
        /// </summary>
        public Task<T?> LoadAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null)
            where T : class
        {
            return _scenePersistence.LoadSceneAsset<T>(teamId, projectId, sceneId, assetId, progress);
        }
        
        public Task<object> LoadAsset(Type type, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null)
        {
            return _scenePersistence.LoadSceneAsset(type, teamId, projectId, sceneId, assetId, progress);
        }

        /// <summary>
        /// Results come back in the same order as sceneAssets, and a failed load is kept as a null
        /// entry, so index i of the result lines up with sceneAssets[i].
        /// </summary>
        private async Task<List<T>> LoadAssets<T>(List<RmpAsset> sceneAssets, IProgress<float> progress = null)
            where T : class
        {
            // Every download is started before any is awaited, so the loads run concurrently. Each
            // record's own scene_id is used with this instance's team and project.
            List<Task<T>> downloadAssetTasks = new List<Task<T>>();
            _logger.Information("Downloading {sceneAssetsCount} files for type {type}", sceneAssets.Count, typeof(T));
            foreach (RmpAsset rmpAssetCache in sceneAssets)
            {
                Task<T?> downloadAssetTask = LoadAsset<T>(TeamId, ProjectId, rmpAssetCache.scene_id, rmpAssetCache.asset_id, progress);
                downloadAssetTasks.Add(downloadAssetTask!);
            }

            // A load that throws, rather than returning null, makes the whole call throw here.
            await Task.WhenAll(downloadAssetTasks);

            List<T> assets = new List<T>();
            for (int i = 0; i < downloadAssetTasks.Count; i++)
            {
                // Reading Result does not block, because WhenAll has already completed every task.
                T result = downloadAssetTasks[i].Result;
                if (result == null)
                    _logger.Error("{typeof(T)} is null for asset:{sceneAssetName} and type:{sceneAssetsType}", typeof(T), sceneAssets[i].name, sceneAssets[i].asset_type);
                assets.Add(result);
            }

            return assets;
        }

        /// <summary>
        /// Entities are matched to rootAssets by index. A root that failed to load is skipped.
        /// </summary>
        private async Task LoadWorldHierarchy(World sceneWorld, List<RmpAsset> rootAssets, IDictionary<RmpAsset, ISceneElement> assetToSceneElement, IProgress<float>? progress = null)
        {
            // Progress jumps to 0.2 once all roots are downloaded, then rises by 0.1 /
            // rootAssets.Count per root. Example: 4 roots add 0.025 each, reaching 0.3 when all
            // load.
            float overallProgress = 0f;

            List<Entity> entities = await LoadAssets<Entity>(rootAssets, progress);
            progress?.Report(overallProgress = 20f / 100f);

            for (int i = 0; i < entities.Count; i++)
            {
                Entity? entity = entities[i];
                if (entity == null) continue;
                assetToSceneElement.Add(rootAssets[i], entity);
                foreach (Entity entityInHierarchy in new AllEntitiesInHierarchyEnumerable(entity))
                {
                    // Every entity in the hierarchy is deserialized before the root joins the
                    // world, and dependencies are resolved only after it has joined.
                    entityInHierarchy.OnDeserialize();
                }

                entity?.transform.OnDeserialize();
                sceneWorld.AddEntityAsRoot(entity);
                foreach (Entity entityInHierarchy in new AllEntitiesInHierarchyEnumerable(entity))
                {
                    entityInHierarchy.ResolveDependencies();
                }

                progress?.Report(overallProgress += 10f / 100f / rootAssets.Count);
            }
        }

        /// <summary>
        /// Takes are matched to takeAssets by index, and a take that failed to load is skipped.
        /// Any clip that is not a LiveActorClip is added as an AnimationClip.
        /// </summary>
        private async Task LoadWorldTakes(World sceneWorld, List<RmpAsset> takeAssets, IDictionary<RmpAsset, ISceneElement> assetIdToGuid, IProgress<float>? progress = null)
        {
            // Progress starts at 0.4 and rises by 0.2 / takeAssets.Count per loaded take;
            // LoadAssets is called without progress, so per-file progress is not forwarded.
            float overallProgress = 40f / 100f;
            List<BaseClip> takes = await LoadAssets<BaseClip>(takeAssets);
            for (int i = 0; i < takes.Count; i++)
            {
                BaseClip? take = takes[i];
                if (take == null) continue;
                assetIdToGuid.Add(takeAssets[i], take);
                if (take is LiveActorClip actorClip)
                {
                    sceneWorld.AddLiveClip(actorClip);
                }
                else
                {
                    // Clips that are not live actor clips are cast with as and handed to a clip
                    // player.
                    sceneWorld.AddClipPlayer(take as AnimationClip);
                }

                progress?.Report(overallProgress += 20f / 100f / takeAssets.Count);
            }
        }

        /// <summary>
        /// Reads only a lightweight header of a stored take. A four-byte prefix is dropped and the
        /// rest unpickled. The payload must be a two-element array of an int type code followed by
        /// the clip data. Code 0 deserializes a full LiveActorClip. Any other code yields a
        /// UiProxyClip that keeps the callback for a later full load.
        /// </summary>
        private BaseClip ProcessBuffer(ReadOnlyMemory<byte> buffer, Func<World, Task<BaseClip>> callback)
        {
            var bytes = buffer.Slice(4).ToArray();
            byte[] unpickledData = LZ4MessagePackDataSerializer.Unpickle(bytes);
            var reader = new MessagePackReader(unpickledData);
            if (reader.ReadArrayHeader() != 2) throw new InvalidOperationException("MsgPack not in the correct format");
            int assetType = reader.ReadInt32();

            if (assetType == 0)
                return MessagePackSerializer.Deserialize<LiveActorClip>(ref reader);

            var uiProxy = new UiProxyClip(assetType, callback);
            
            // The map header's count is not used; because the map is the array's last element,
            // reader.End marks its end. Reading stops once the four known keys are found, so
            // trailing keys are never read. Unknown keys are skipped with their values.
            int matchCount = 0;
            reader.ReadMapHeader();
            while (!reader.End && matchCount < 4)
            {
                string key = reader.ReadString();

                switch (key)
                {
                    case "name":
                        uiProxy.name = reader.ReadString();
                        matchCount++;
                        break;

                    case "guid":
                        // Guid.Parse throws FormatException if the stored string is not a GUID.
                        uiProxy.guid = Guid.Parse(reader.ReadString());
                        matchCount++;
                        break;

                    case "playrange":
                        // Expects an array of two single-element arrays, each holding a float.
                        // Example: [[1.5],[4.0]] becomes a range from TimeLong(1.5) to
                        // TimeLong(4.0).
                        if (reader.ReadArrayHeader() != 2) throw new InvalidOperationException("MsgPack not in the correct format");
                        if (reader.ReadArrayHeader() != 1) throw new InvalidOperationException("MsgPack not in the correct format");
                        TimeLong startTime = new TimeLong(reader.ReadSingle());
                        if (reader.ReadArrayHeader() != 1) throw new InvalidOperationException("MsgPack not in the correct format");
                        TimeLong endTime = new TimeLong(reader.ReadSingle());
                        uiProxy.playRange = new TimeRangeLong(startTime, endTime);
                        matchCount++;
                        break;

                    case "clipMainTarget":
                        // Expects a one-entry map; its key is skipped and its value is parsed as
                        // the target's GUID.
                        if (reader.ReadMapHeader() != 1) throw new InvalidOperationException("MsgPack not in the correct format");
                        reader.Skip();
                        uiProxy.mainTarget.External_UpdateId(Guid.Parse(reader.ReadString()));
                        matchCount++;
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            return uiProxy;
        }

        /// <summary>
        /// Reads each take's raw bytes one after another, because of the await inside the loop, and
        /// adds a proxy or live clip to the world.
        /// </summary>
        private async Task LazyLoadWorldTakes(World sceneWorld, List<RmpAsset> takeAssets, IDictionary<RmpAsset, ISceneElement> assetIdToGuid, IProgress<float>? progress = null)
        {
            foreach (RmpAsset takeAsset in takeAssets)
            {
                byte[] result = await _scenePersistence.ReadAssetFileBytes(TeamId, ProjectId, takeAsset.scene_id, takeAsset.asset_id);

                // The callback runs only when the proxy is asked for its full clip. It then loads
                // the take into the world it is given, applies the stored property changes and
                // resolves that world's dependencies.
                BaseClip? proxy = ProcessBuffer(new ReadOnlyMemory<byte>(result), async world =>
                {
                    BaseClip take = await LoadAsset<BaseClip>(TeamId, ProjectId, takeAsset.scene_id, takeAsset.asset_id);
                    // The direct cast throws InvalidCastException if the stored take is not an
                    // AnimationClip.
                    AnimationClip animationClip = (AnimationClip)take;
                    animationClip.Deserialize(world);
                    world.AddClipPlayer(animationClip);

                    world.OnDeserialize();

                    // Load Offline Modifications
                    SceneAssetModifications? assetModifications = await LoadSceneAssetModifications(takeAsset.asset_id, -1);
                    if (assetModifications != null)
                    {
                        foreach (SceneAssetModification sceneAssetModification in assetModifications.assetChanges)
                        {
                            world.ApplyChange(sceneAssetModification.propertyChange);
                        }
                    }

                    world.ResolveWorldDependencies();

                    return animationClip;
                });

                if (proxy is LiveActorClip actorClip)
                {
                    sceneWorld.AddLiveClip(actorClip);
                }
                else
                {
                    sceneWorld.AddClipPlayer(proxy as AnimationClip);
                }
            }
        }

        /// <summary>
        /// Progress starts at 0.3 and rises by 0.2 / actionAssets.Count for each action that loads.
        /// </summary>
        private async Task LoadWorldActions(World sceneWorld, List<RmpAsset> actionAssets, IDictionary<RmpAsset, ISceneElement> assetIdToGuid, IProgress<float>? progress = null)
        {
            float overallProgress = 30f / 100f;
            List<BaseLiveAction> actions = await LoadAssets<BaseLiveAction>(actionAssets);
            for (int i = 0; i < actions.Count; i++)
            {
                BaseLiveAction action = actions[i];
                if (action == null) continue;
                assetIdToGuid.Add(actionAssets[i], action);
                sceneWorld.AddLiveAction(action);
                progress?.Report(overallProgress += 20f / 100f / actionAssets.Count);
            }
        }

        /// <summary>
        /// Handles only records that belong to asset groups. Takes and clip groups download
        /// concurrently. Takes are registered as group dependency takes before any clip group is
        /// added. Progress starts at 0.5 and rises by 0.15 / count in each of the two loops.
        /// </summary>
        private async Task LoadWorldClipGroups(World sceneWorld, List<RmpAssetGroup> sceneAssetGroups, List<RmpAsset> sceneAssets, IDictionary<RmpAsset, RmpAssetGroup> rmpAssetToRmpAssetGroup,
            IDictionary<RmpAsset, ISceneElement> assetToSceneElement, IProgress<float>? progress = null)
        {
            List<RmpAsset> takeRmpAssets = sceneAssets.FindAll(x => x.AssetType == RmpAssetType.take);
            List<RmpAsset> groupRmpAssets = sceneAssets.FindAll(x => x.AssetType == RmpAssetType.clipgroup);

            Task<List<BaseClip>> takeAssetsTask = LoadAssets<BaseClip>(takeRmpAssets);
            Task<List<ClipGroup>> clipGroupAssetsTasks = LoadAssets<ClipGroup>(groupRmpAssets);
            await Task.WhenAll(clipGroupAssetsTasks, takeAssetsTask);

            List<BaseClip> clipGroupTakes = takeAssetsTask.Result;
            List<ClipGroup> clipGroupGroups = clipGroupAssetsTasks.Result;

            float overallProgress = 50f / 100f;
            progress?.Report(overallProgress);
            for (int i = 0; i < takeRmpAssets.Count; i++)
            {
                BaseClip? clipGroupTake = clipGroupTakes[i];

                // LoadAssets keeps a null entry for a failed load, so the index pairing with
                // takeRmpAssets holds and the take is skipped here.
                if (clipGroupTake == null!)
                {
                    _logger.Error("BaseClip is null for asset:{takeRmpAssets.name} type:{takeRmpAssets.asset_type} and asset_id: {takeRmpAssets.asset_id}", takeRmpAssets[i].name, takeRmpAssets[i].asset_type, takeRmpAssets[i].asset_id);
                    continue;
                }

                AddClipGroupTake(sceneWorld, clipGroupTake);

                assetToSceneElement.Add(takeRmpAssets[i], clipGroupTake);
                progress?.Report(overallProgress += 15f / 100f / takeRmpAssets.Count);
            }

            for (int i = 0; i < groupRmpAssets.Count; i++)
            {
                ClipGroup? clipGroupGroup = clipGroupGroups[i];
                // Looked up before the null check, so a missing group is only logged here. A null
                // group is still stored with its record when the clip group itself loaded.
                RmpAssetGroup? rmpAssetGroup = FindAssetGroup(sceneAssetGroups, groupRmpAssets[i]);

                if (clipGroupGroup == null!)
                {
                    _logger.Error("ClipGroup is null for asset:{groupRmpAssets}, type:{groupRmpAssets.asset_type} and asset_id: {groupRmpAssets.asset_id}", groupRmpAssets[i].ToString(), groupRmpAssets[i].asset_type, groupRmpAssets[i].asset_id);
                    continue;
                }

                sceneWorld.animation.AddClipGroupStandalone(clipGroupGroup);
                // This map is a plain Dictionary, so a clip-group record that appears twice throws
                // ArgumentException.
                rmpAssetToRmpAssetGroup.Add(groupRmpAssets[i], rmpAssetGroup);
                assetToSceneElement.Add(groupRmpAssets[i], clipGroupGroup);
                progress?.Report(overallProgress += 15f / 100f / groupRmpAssets.Count);
            }
        }

        /// <summary>
        /// Folders get an entry with a null element so they appear in the record-to-element map;
        /// nothing is added to the world.
        /// </summary>
        private void LoadSceneFolders(List<RmpAsset> sceneAssets, ProjectId projectId, IDictionary<RmpAsset, ISceneElement> assetToSceneElement, IProgress<float>? progress = null)
        {
            //NOTE: we only need to register folder assets as with no necessity to create a folder in the world!
            List<RmpAsset> folderAssetList = sceneAssets.FindAll(a => a.AssetType == RmpAssetType.folder);
            _logger.Information("Found {folderAssetsCount} Folder assets for scene", folderAssetList.Count);
            foreach (RmpAsset rmpAsset in folderAssetList)
            {
                assetToSceneElement.Add(rmpAsset, null);
            }
        }

        /// <summary>
        /// First searches cached textures by asset id and texture id, deleted ones included. Only
        /// if that fails and an md5 is given does it fall back to a non-deleted texture with that
        /// asset id and md5. Persistence is marked before the cached record changes.
        /// </summary>
        internal async Task DeleteTextureAsset(AssetId assetId, string textureId, long lastModified, string? md5 = null)
        {
            RmpTexture? textureToMark = _sceneData!.sceneTextures.Find(x => x.asset_id == assetId && x.texture_id == textureId);
            if (textureToMark == null)
            {
                textureToMark = md5 != null ? _sceneData.sceneTextures.Find(x => x.asset_id == assetId && x.md5 == md5 && !x.is_deleted) : null;
                if (textureToMark == null)
                    throw new InvalidOperationException($"[Texture TeamID:{TeamId.Value} TextureId:{textureId} md5:{md5}] not found.");
            }

            await _scenePersistence.MarkTextureAssetDeleted(TeamId, textureToMark, lastModified);
            textureToMark.SetDeleted(true);
            textureToMark.last_modified = lastModified;
        }

        /// <summary>
        /// Non-clip elements and clip types outside the four listed stay undefined. The switch arms
        /// are tried in order, so the first matching type wins.
        /// </summary>
        internal RmpClipSubType GetRmpClipSubType<T>(T sceneElement) where T : ISceneElement
        {
            RmpClipSubType result = RmpClipSubType.undefined;

            if (sceneElement is BaseClip baseClip)
            {
                result = baseClip switch
                {
                    ActorClip actorClip => RmpClipSubType.actorclip,
                    CharacterClip characterClip => RmpClipSubType.characterclip,
                    MotionClip motionClip => RmpClipSubType.motionclip,
                    LiveActorClip liveActorClip => RmpClipSubType.liveactorclip,
                    _ => result
                };
            }

            return result;
        }

        /// <summary>
        /// created_at and last_modified share one timestamp, and each call draws a new AssetId. The
        /// name is copied from the element.
        /// </summary>
        private RmpAsset GetSceneElementsRmpAsset<T>(T sceneAsset, FolderId folderId, RmpAssetType assetType, RmpAssetSubType assetSubType)
            where T : ISceneElement
        {
            RmpClipSubType rmpClipSubType = GetRmpClipSubType(sceneAsset);
            long timestamp = SyncingHelper.GetUnixNow();
            RmpAsset rmpAsset = new RmpAsset
            {
                created_by = _userId,
                created_at = timestamp,
                team_id = TeamId,
                project_id = ProjectId,
                scene_id = SceneId,
                folder_id = folderId,
                asset_id = AssetId.New(),
                asset_type = RmpAsset.GetRmpAssetTypeString(assetType),
                asset_subtype = RmpAsset.GetRmpSubAssetTypeString(assetSubType),
                clip_subtype = RmpAsset.GetRmpClipSubTypeString(rmpClipSubType),
                last_modified = timestamp,
                name = sceneAsset.name
            };

            return rmpAsset;
        }

        /// <summary>
        /// Walks texture types in TextureTypeEnumerator order. Each present texture file is added
        /// to the library, and the material's entry is replaced with one that points at the library
        /// path. The new entry is bound to this asset's id, keeps its texture id or gets a new
        /// GUID, and carries the md5 of the library file. The replaced entries are returned in that
        /// order.
        /// </summary>
        private List<Texture> CreateTexturesFromMaterial(LocalTextureLibrary localTextureLibrary, Entities.Components.Material.MaterialComponent materialComponent, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            long timestamp = SyncingHelper.GetUnixNow();
            List<Texture> texturesFromMaterial = new List<Texture>();
            foreach (TextureType textureType in new TextureTypeEnumerator())
            {
                if (materialComponent.textures.ContainsKey(textureType))
                {
                    Texture texture = materialComponent.textures[textureType];

                    string localFilePath = localTextureLibrary.AddTextureFileToLibrary(texture.pathToFile, true, false);
                    materialComponent.textures[textureType] = new Texture(
                        localFilePath,
                        texture.type,
                        assetId.Value,
                        string.IsNullOrEmpty(texture.textureId) ? Guid.NewGuid().ToString() : texture.textureId
                        , localTextureLibrary.GetMd5(localFilePath));
                    texturesFromMaterial.Add(materialComponent.textures[textureType]);
                }
            }

            return texturesFromMaterial;
        }

        /// <summary>
        /// An entry is replaced only when the library already holds a file for its md5, and the
        /// enumerated type is used for the new entry.
        /// </summary>
        private void UpdateTexturesToLocal(Entities.Components.Material.MaterialComponent component)
        {
            if (component.textures == null || component.textures.Count == 0) return;
            foreach (TextureType textureType in new TextureTypeEnumerator())
            {
                if (component.textures.ContainsKey(textureType))
                {
                    Texture texture = component.textures[textureType];
                    string localPath = _localTextureLibrary.GetLocalTexturePath(texture.md5);
                    if (!string.IsNullOrEmpty(localPath))
                        component.textures[textureType] = new Texture(localPath, textureType, texture.assetId, texture.textureId, texture.md5);
                }
            }
        }

        /// <summary>
        /// Maps each asset id of a non-deleted group to its group. An id listed twice across
        /// non-deleted groups makes Dictionary.Add throw. Grouped ids missing from assetList are
        /// logged and skipped. When a found record is deleted, its group is removed from
        /// assetGroups, which changes the caller's list.
        /// </summary>
        private List<RmpAsset> IsolateRmpAssetsInAssetGroupsFromAssetList(List<RmpAssetGroup> assetGroups, List<RmpAsset> assetList)
        {
            Dictionary<string, RmpAssetGroup> groupByAssetId = new Dictionary<string, RmpAssetGroup>();

            if (assetList == null) return new List<RmpAsset>();

            //Create a collection of all rmpAssets in groups
            foreach (RmpAssetGroup group in assetGroups)
            {
                if (!group.is_deleted)
                {
                    foreach (AssetId assetId in group.asset_ids)
                    {
                        string assetIdString = (string)assetId;
                        groupByAssetId.Add(assetIdString, group);
                    }
                }
            }

            List<RmpAsset> result = new List<RmpAsset>();

            foreach (KeyValuePair<string, RmpAssetGroup> assetIdToGroup in groupByAssetId)
            {
                // Linear search per grouped id, matched on the string value of the asset id.
                RmpAsset? asset = assetList.Find(x => x.asset_id.Value == assetIdToGroup.Key);
                if (asset == null)
                {
                    _logger.Warning("[IsolateRmpAssetsInAssetGroupsFromAssetList]: Expected an rmp in list that was in group and not in scene asset list! AssetId: {assetId}", assetIdToGroup.Key);
                    continue;
                }

                result.Add(asset);

                if (asset.is_deleted)
                    assetGroups.Remove(assetIdToGroup.Value);
            }

            return result;
        }

        /// <summary>
        /// Returns the first group, in list order, whose asset_ids contain the record's id; null
        /// after a warning otherwise.
        /// </summary>
        private RmpAssetGroup? FindAssetGroup(List<RmpAssetGroup> sceneAssetGroups, RmpAsset clipGroupAsset)
        {
            foreach (RmpAssetGroup assetGroup in sceneAssetGroups)
            {
                if (assetGroup.asset_ids.Contains(clipGroupAsset.asset_id))
                {
                    return assetGroup;
                }
            }

            _logger.Warning("[SceneSession.FindAssetGroup]: Did not find asset group in list for clipGroupAsset with id: {clipGroupAsset.asset_id}", clipGroupAsset.asset_id);
            return null;
        }

        private void AddClipGroupTake(World sceneWorld, BaseClip? clipGroupTake)
        {
            // Takes that are not AnimationClips are ignored without logging.
            if (clipGroupTake is AnimationClip animationClip)
            {
                sceneWorld.animation.AddClipGroupDependencyTake(animationClip);
            }
        }

        private static Exception NewExceptionAndLogError(ILogger logger, string message, [System.Runtime.CompilerServices.CallerMemberName] string? callerMemberName = null, [System.Runtime.CompilerServices.CallerFilePath] string? callerFilePath = null,
            [System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            return NewExceptionAndLogError(logger, new InvalidOperationException(message), callerMemberName, callerFilePath, callerLineNumber);
        }

        private static Exception NewExceptionAndLogError(ILogger logger, Exception exception, [System.Runtime.CompilerServices.CallerMemberName] string? callerMemberName = null,
            [System.Runtime.CompilerServices.CallerFilePath] string? callerFilePath = null,
            [System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            logger
                .WithSourceInfo(callerMemberName, callerFilePath, callerLineNumber)
                .Error(exception, exception.Message);
            return exception;
        }

        public Task<SceneAssetModifications?> LoadAllApplicablePropertyChanges(long lastSynced)
        {
            return _scenePersistence.LoadAllApplicablePropertyChanges(TeamId, ProjectId, SceneId, lastSynced);
        }

        public Task AddSceneAssetModifications(RmpAsset localRmpAsset, long localSyncTimestamp, long serverSyncTimestamp, SceneAssetModifications pendingLocalAssetModifications, SceneAssetSyncedModifications onlineModifications)
        {
            return _scenePersistence.AddSceneAssetModifications(localRmpAsset, localSyncTimestamp, serverSyncTimestamp, pendingLocalAssetModifications, onlineModifications);
        }

        public Task UpdateSceneAssetsModificationsStatuses(IEnumerable<AssetModificationSyncingStatus> data)
        {
            return _scenePersistence.UpdateSceneAssetsModificationsStatuses(data);
        }

        internal Task SetSyncTimestamp(long timestamp)
        {
            return _scenePersistence.SetSyncTimestamp(timestamp);
        }
        /// <summary>
        /// Prefers the local library copy by md5 and falls back to persistence only when the
        /// library lacks it.
        /// </summary>
        internal async Task<byte[]?> LoadTextureData(AssetId assetId, string textureId, string md5, string name)
        {
            if (_localTextureLibrary.LibraryContainsTextureMd5(md5))
            {
                return await IOHelper.ReadFileBytesAsync(_localTextureLibrary.GetLocalTexturePath(md5));
            }

            return await _scenePersistence.LoadTextureData(assetId, textureId, name, md5);

        }

        /// <summary>
        /// Returned by LoadWorld; the internal setters let only this assembly fill it.
        /// </summary>
        public class LoadedSceneData
        {
            public World world { get; internal set; }
            public Dictionary<RmpAsset, ISceneElement> assetToSceneElement { get; internal set; } = new Dictionary<RmpAsset, ISceneElement>();
            /// <summary>
            /// Keyed by clip-group record, filled by LoadWorldClipGroups; a value is null when no
            /// group contained that record.
            /// </summary>
            public Dictionary<RmpAsset, RmpAssetGroup> clipGroupAssetIdToRmpAssetGroup { get; internal set; } = new Dictionary<RmpAsset, RmpAssetGroup>();
        }

        /// <summary>
        /// Dispose the returned handle to release the lock; it is the same lock used by
        /// DeleteSceneAsset and AddSceneAssetModifications.
        /// </summary>
        public Task<IDisposable> Lock()
        {
            return _asyncLock.LockAsync();
        }
        
        /// <summary>
        /// Delegates entirely to persistence, which decides whether marking applies.
        /// </summary>
        public Task MarkSceneAsNew()
        {
            return _scenePersistence.MarkAsNewIfApplicable();
        }
    }
}
