namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    /// <summary>
    /// Contract for the local store of scene data, assets, asset groups, textures and their queued
    /// modifications. It is IDisposable, so whoever creates an instance owns it and must dispose
    /// it.
    /// </summary>
    public interface IScenePersistence : System.IDisposable
    {
        /// <summary>
        /// Loads a scene data with elements but empty assets.
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The scene to load</param>
        System.Threading.Tasks.Task<SceneData> LoadSceneData(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId);

        /// <summary>
        /// Loads a scene asset data with accurate type of base RMP asset type.
        /// </summary>
        /// <param name="type">The type of RMPAsset to load</param>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The scene to load</param>
        /// <param name="assetId">The desired asset</param>
        /// <param name="progress">The progress IProgress class for this operation</param>
        System.Threading.Tasks.Task<object> LoadSceneAsset(System.Type type, JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId, System.IProgress<float> progress = null);
        /// <summary>
        /// Loads a scene asset data.
        /// </summary>
        /// <typeparam name="T">The type of RMP asset to be loaded. This InvalidCastException will be thrown if this type doesn't match the loaded RmpAsset type</typeparam>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The scene to load</param>
        /// <param name="assetId">The desired asset</param>
        /// <param name="progress">The progress IProgress class for this operation</param>
        System.Threading.Tasks.Task<T> LoadSceneAsset<T>(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId, System.IProgress<float> progress = null) where T : class;

        /// <summary>
        /// Creates an RMP asset from a Newton element. Also saves the file to disk.
        /// </summary>
        /// <typeparam name="T">The type of element saved in the RMP Assset</typeparam>
        /// <param name="sceneElement">The element whose file (binary data) will be saved to disk</param>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The scene to save the asset</param>
        /// <param name="folderId">The folder to contain the asset</param>
        /// <param name="rmpAsset">The RMP asset to be created in local DB.</param>
        /// <param name="progressCallback">The progress IProgress class for this operation</param>
        /// <returns>A task with the new RMP asset created</returns>
        System.Threading.Tasks.Task<JalvorixTeams.models.assets.RmpAsset> CreateSceneAsset<T>(T sceneElement, JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.FolderId folderId, JalvorixTeams.models.assets.RmpAsset rmpAsset, System.IProgress<float> progressCallback = null) where T : class;

        /// <summary>
        /// Marks an RMP asset as deleted by setting it's content to 0 bytes and erasing the actual file. The file remains in the database to keep up with syncing metadata (update)
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The current scene</param>
        /// <param name="rmpAsset">The RMP asset to be deleted in local DB.</param>
        [System.Obsolete("Use UpdateRmpAsset")]
        System.Threading.Tasks.Task DeleteAsset(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.assets.RmpAsset rmpAsset);

        /// <summary>
        /// Marks an RMP asset group and it's group assets as deleted by setting their content to 0 bytes and erasing the actual files. The file remains in the database to keep up with syncing metadata (update)
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The current scene</param>
        /// <param name="rmpAssetGroup">The RMP asset group to be deleted in local DB.</param>
        [System.Obsolete("Use UpdateRmpAsset?")]
        System.Threading.Tasks.Task DeleteAssetGroup(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.assets.RmpAssetGroup rmpAssetGroup);
        
        /// <summary>
        /// Create a scene asset group
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The current scene</param>
        /// <param name="groupId">The ID of new asset group</param>
        /// <param name="name">The name of new asset group</param>
        /// <param name="assetIds">The Ids of child assets</param>
        /// <param name="lastModified">The creation time</param>
        System.Threading.Tasks.Task<JalvorixTeams.models.assets.RmpAssetGroup> CreateSceneAssetGroup(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, string groupId, string name, JalvorixTeams.models.ValueObjects.AssetId[] assetIds, long lastModified);

        /// <summary>
        /// Marks a texture asset as deleted by setting it's content to 0 bytes and erasing the actual file. The file remains in the database to keep up with syncing metadata (update)
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="rmpTexture">The RMP Texture to be deleted locally</param>
        /// <param name="lastModified">The marked deleted timestamp</param>
        System.Threading.Tasks.Task MarkTextureAssetDeleted(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.RmpTexture rmpTexture, long lastModified);

        /// <summary>
        /// Inserts an sequence/array of modifications to an asset in local database
        /// </summary>
        /// <param name="rmpAsset">The RMP asset to be modified</param>
        /// <param name="sceneAssetModifications">The modifications sequence/array/list to be applied</param>
        /// <param name="timestampInMilliseconds">The timestamp for all modifications to be applied</param>
        System.Threading.Tasks.Task AddSceneAssetModifications(JalvorixTeams.models.assets.RmpAsset rmpAsset, System.Collections.Generic.List<SceneAssetModification> sceneAssetModifications, long timestampInMilliseconds);

        /// <summary>
        /// Inserts an sequence/group of sequences of modifications to an asset in queue for later syncing in checkout routine
        /// </summary>
        /// <param name="assetsModifications">The sequence/array/list of debouncing assets' modifications</param>
        /// <param name="timestampInMilliseconds">The timestamp for all modifications to be applied</param>
        System.Threading.Tasks.Task AddSceneAssetModifications(System.Collections.Generic.List<AssetModifications> assetsModifications, long timestampInMilliseconds);

        /// <summary>
        /// Inserts an sequence/array of modifications to an asset in local database for later syncing at proper syncing call
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The current scene</param>
        /// <param name="assetId">The RMP asset to be modified</param>
        /// <param name="sceneAssetModifications">The modifications sequence/array/list to be applied</param>
        /// <param name="lastSyncedTimestamp">The version's timestamp of the last synced modification</param>
        System.Threading.Tasks.Task<SceneAssetSyncedModifications> SyncSceneAssetModifications(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId, System.Collections.Generic.List<SceneAssetModification> sceneAssetModifications, long lastSyncedTimestamp);
        
        /// <summary>
        /// Updates the RmpAsset file (only if the relative file doesn't exist yet!) and entry in the Local Database.
        /// </summary>
        /// <param name="rmpAsset">The asset being updated</param>
        System.Threading.Tasks.Task UpdateRmpAsset(JalvorixTeams.models.assets.RmpAsset rmpAsset);
        
        /// <summary>
        /// Updates the RmpAssetGroup file (only if the relative file doesn't exist yet!) and entry in the Local Database.
        /// </summary>
        /// <param name="rmpAssetGroup">The asset group being updated</param>
        System.Threading.Tasks.Task UpdateRmpAssetGroup(JalvorixTeams.models.assets.RmpAssetGroup rmpAssetGroup);
        /// <summary>
        /// Texture counterpart of UpdateRmpAsset and UpdateRmpAssetGroup. Textures are keyed by
        /// team rather than by project and scene; see MarkTextureAssetDeleted.
        /// </summary>
        System.Threading.Tasks.Task UpdateRmpTexture(JalvorixTeams.models.RmpTexture rmpTexture);

        /// <summary>
        /// Loads all pending debounced modifications in local database to be synced on checkout into server
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The current scene</param>
        /// <param name="assetId">The RMP asset group syncing/checking out the modifications</param>
        System.Threading.Tasks.Task<SceneAssetModifications> LoadPendingSceneAssetModifications(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId);

        /// <summary>
        /// Loads all pending modifications in local database to be synced on checkout into server and create the appropriate SceneAssetSyncedModifications for application
        /// </summary>
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The current scene</param>
        /// <param name="assetId">The RMP asset group syncing/checking out the modifications</param>
        /// <param name="lastSyncTimestamp">The last synced timestamp</param>
        System.Threading.Tasks.Task<SceneAssetModifications> LoadSceneAssetModifications(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId, long lastSyncTimestamp);

        /// <summary>
        /// Apply updated sync timestamp after checking in
        /// </summary>
        System.Threading.Tasks.Task UpdateSyncTimestamp(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId, System.Collections.Generic.List<SceneAssetModification> assetModifications, long syncTimestamp);

        /// <summary>
        /// Creates an RMP asset group type from a Newton element. Also saves all the assets of the group to disk, even recursive dependencies embedded which are encompassed in the correct code.
        /// </summary>
        /// <param name="sceneElement">The element whose file (binary data) will be saved to disk</param> 
        /// <param name="teamId">The storing team</param>
        /// <param name="projectId">The storing project</param>
        /// <param name="sceneId">The scene to save the asset</param>
        /// <param name="groupId">The ID of the asset group</param>
        /// <param name="folderId">The folder to contain the asset</param>
        /// <param name="rmpAsset">The RMP asset to be created in local DB.</param>
        /// <param name="progressCallback">The progress IProgress class for this operation</param>
        /// <returns>A task with the new RMP asset created</returns>
        System.Threading.Tasks.Task<JalvorixTeams.models.assets.RmpAssetGroup> CreateSceneAssetGroupAssets(Entities.Animation.ClipPlayer.ClipGroup sceneElement, JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, string groupId, JalvorixTeams.models.ValueObjects.FolderId folderId, JalvorixTeams.models.assets.RmpAsset rmpAsset, System.Collections.Generic.List<JalvorixTeams.models.assets.RmpAsset> rmpDependencies, System.IProgress<float> progressCallback = null);

        /// <summary>
        /// Creates an RmpAsset type FolderAsset.
        /// </summary>
        System.Threading.Tasks.Task<JalvorixTeams.models.assets.RmpAsset> CreateFolderAsset(JalvorixTeams.models.assets.RmpAsset folderRmpAsset, string folderName, string folderPath, EntityTypes.Folders.FolderCategory folderCategory);

        // Syncing methods
        System.Threading.Tasks.Task<System.Collections.Generic.List<JalvorixTeams.models.RmpSceneAssetBase>> SceneSyncing_LoadLocalModifiedSceneAssets();

        /// <summary>
        /// Get modified overview of scene assets
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<StudioRuntimes.Syncing.SyncingSceneItem>> GetModifiedSceneAssets(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId);

        /// <summary>
        /// Returns the stored file content of one asset as a whole byte array, so the full file is
        /// held in memory at once. It takes no progress reporter, unlike LoadSceneAsset.
        /// </summary>
        System.Threading.Tasks.Task<byte[]> ReadAssetFileBytes(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId);

        /// <summary>
        /// Load all potential persisted modification queued in the local Database
        /// </summary>
        System.Threading.Tasks.Task<SceneAssetModifications> LoadAllApplicablePropertyChanges(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, long lastSynced);

        /// <summary>
        /// Load persisted modification NOT queued in the local Database
        /// </summary>
        System.Threading.Tasks.Task<SceneAssetModifications> LoadInProgressSceneAssetsModifications(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId);

        /// <summary>
        /// Persiste all the modifications and timestamps, first the online and then the local.
        /// </summary>
        System.Threading.Tasks.Task AddSceneAssetModifications(JalvorixTeams.models.assets.RmpAsset rmpAsset, long localSyncTimestamp, long serverSyncTimestamp, SceneAssetModifications pendingLocalAssetModifications, SceneAssetSyncedModifications onlineModifications);


        /// <summary>
        /// Writes back per-item sync statuses in one call. The argument is any enumerable, so a
        /// lazy sequence is enumerated by the implementation, not by the caller.
        /// </summary>
        System.Threading.Tasks.Task UpdateSceneAssetsModificationsStatuses(System.Collections.Generic.IEnumerable<AssetModificationSyncingStatus> items);
        /// <summary>
        /// The scene-state queries below take no team, project or scene id, so they answer for
        /// whatever scene this instance was created for.
        /// </summary>
        System.Threading.Tasks.Task<bool> IsNewScene();
        System.Threading.Tasks.Task<bool> HasLocalData();
        System.Threading.Tasks.Task<bool> IsSynced();
        /// <summary>
        /// Stores a single sync timestamp for the scene. The timestamps elsewhere in this contract
        /// are named in milliseconds, so this is presumably the same unit.
        /// </summary>
        System.Threading.Tasks.Task SetSyncTimestamp(long timestamp);

        /// <summary>
        /// Takes a list of lists of textures, one inner list per material component, and returns
        /// the created texture records. parentRmp is the asset that owns them.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<JalvorixTeams.models.RmpTexture>> CreateSceneAssetRmpTextures(JalvorixTeams.models.ValueObjects.TeamId teamId, JalvorixTeams.models.ValueObjects.ProjectId projectId, JalvorixTeams.models.ValueObjects.SceneId sceneId, JalvorixTeams.models.ValueObjects.AssetId assetId, JalvorixTeams.models.assets.RmpAsset parentRmp, System.Collections.Generic.List<System.Collections.Generic.List<EntityTypes.Texture.Texture>> materialComponentTextures);

        /// <summary>
        /// Textures are looked up by asset, texture id and name, with an md5 value passed
        /// alongside, and returned as raw bytes.
        /// </summary>
        System.Threading.Tasks.Task<byte[]> LoadTextureData(JalvorixTeams.models.ValueObjects.AssetId assetId, string textureId, string name, string md5);

        /// <summary>
        /// Creates a texture entry from an existing record plus the path of a file already on local
        /// disk.
        /// </summary>
        System.Threading.Tasks.Task<JalvorixTeams.models.RmpTexture> CreateRmpTextureEntryFromRecord(JalvorixTeams.models.RmpTexture rmpTexture, string localPathToFile);

        /// <summary>
        /// Deletion here is a mark carrying a lastModified timestamp, matching the other Mark
        /// methods, so the record stays available for syncing.
        /// </summary>
        System.Threading.Tasks.Task MarkRmpAssetAsDeleted(JalvorixTeams.models.assets.RmpAsset rmpAsset, long lastModified);

        /// <summary>
        /// Applies one lastModified value to every asset in the list.
        /// </summary>
        System.Threading.Tasks.Task MarkRmpAssetsUpdated(System.Collections.Generic.List<JalvorixTeams.models.assets.RmpAsset> rmpAssets, long lastModified);

        /// <summary>
        /// Takes no arguments; it acts on the current scene only when the implementation decides it
        /// applies.
        /// </summary>
        System.Threading.Tasks.Task MarkAsNewIfApplicable();
    }
}
