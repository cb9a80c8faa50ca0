// Stand-in for the cloud client library's TeamApi (the library is not in this repository): the team,
// project, scene and asset service. It reaches no network: see ApiClientBase.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.inputs;
using JalvorixTeams.models.ValueObjects;
using Serilog;

namespace JalvorixTeams
{
    public class TeamApi : ApiClientBase
    {
        private readonly string _defaultEventProperties;

        public TeamApi(ILogger logger, AuthEnvironment environment, string defaultEventProperties) : base(logger, environment)
        {
            _defaultEventProperties = defaultEventProperties;
        }

        /// <summary>Whether subscriptions also report the changes this client made itself.</summary>
        public bool ProcessSubscriptionsFromSelf { get; set; }

        // Teams and users
        public Task<RmpTeamAssetCount> GetTeamAssetsCount(TeamId teamId) => Offline<RmpTeamAssetCount>();
        public Task<RmpUserAvatar> GetUserAvatar() => Offline<RmpUserAvatar>();
        public Task<List<RmpUserAvatar>> GetTeamAvatars(TeamId teamId) => Offline<List<RmpUserAvatar>>();
        public Task<RmpTeamAvatar> GetTeamAvatar(TeamId teamId) => Offline<RmpTeamAvatar>();
        public Task<RmpTeamUsersLastSeen> CreateTeamUsersLastSeen(RmpTeamUsersLastSeenInput input) => Offline<RmpTeamUsersLastSeen>();
        public Task<List<RmpPromoTile>> ListPromoTiles(RmpPromoTileInput input) => Offline<List<RmpPromoTile>>();

        // Projects and scenes
        public Task<List<RmpProject>> ListProjects(TeamId teamId, bool throwOnError = false) => Offline<List<RmpProject>>(throwOnError);
        public Task<List<RmpProjectWithScenesDTO>> ListProjectsWithScenes(TeamId teamId) => Offline<List<RmpProjectWithScenesDTO>>();
        public Task<List<RmpScene>> ListScenes(TeamId teamId, ProjectId projectId) => Offline<List<RmpScene>>();
        public Task<List<RmpScene>> ListSampleScenes() => Offline<List<RmpScene>>();
        public Task<RmpProject> CreateProject(RmpCreateProject input, bool throwOnError = false) => Offline<RmpProject>(throwOnError);
        public Task<RmpProject> UpdateProject(RmpProjectInput input, bool throwOnError = false) => Offline<RmpProject>(throwOnError);
        public Task<RmpProject> DeleteProject(RmpProjectInput input, bool throwOnError = false) => Offline<RmpProject>(throwOnError);
        public Task<RmpScene> CreateScene(RmpCreateScene input, bool throwOnError = false) => Offline<RmpScene>(throwOnError);
        public Task<RmpScene> UpdateScene(RmpSceneInput input, bool throwOnError = false) => Offline<RmpScene>(throwOnError);
        public Task<RmpScene> CopyScene(RmpCopySceneInput input, bool throwOnError = false) => Offline<RmpScene>(throwOnError);
        public Task<RmpScene> DeleteScene(RmpSceneInput input, bool throwOnError = false) => Offline<RmpScene>(throwOnError);
        public Task<RmpCopySampleAssetsResult> CopySampleAssetsToNewScene(RmpCopySampleAssetsInput input) => Offline<RmpCopySampleAssetsResult>();
        public Task<RmpProjectSceneThumbnail> UploadSceneOrProjectThumbnail(RmpProjectSceneThumbnailInput input, bool fromUi = false) => Offline<RmpProjectSceneThumbnail>();
        public string GetThumbnailURLForScene(SceneId sceneId) => OfflineUrl();

        // Assets
        public Task<List<RmpAsset>> ListAssets(ProjectId projectId, SceneId sceneId, bool throwOnError = false) => Offline<List<RmpAsset>>(throwOnError);
        public Task<List<RmpAsset>> ListTeamAssets(TeamId teamId) => Offline<List<RmpAsset>>();
        public Task<RmpAsset> CreateAsset(RmpCreateAsset input, bool throwOnError = false) => Offline<RmpAsset>(throwOnError);
        public Task<RmpAsset> CreateAssetV2(RmpCreateAsset input) => Offline<RmpAsset>();
        public Task<RmpAsset> UpdateAsset(RmpAssetInput input, bool throwOnError = false) => Offline<RmpAsset>(throwOnError);
        public Task<RmpAsset> DeleteAsset(RmpAssetInput input, bool throwOnError = false) => Offline<RmpAsset>(throwOnError);
        public Task<string> GetAssetUrl(RmpAssetUrlInput input, bool throwOnError = false) => Offline<string>(throwOnError);
        public Task<RmpTempAssetUrl> GetAssetUrlV2(RmpAssetUrlInput input) => Offline<RmpTempAssetUrl>();
        public string GetThumbnailURLForAsset(TeamId teamId, AssetId assetId) => OfflineUrl();
        public string GetPreviewURLForAsset(TeamId teamId, AssetId assetId) => OfflineUrl();

        // Asset groups
        public Task<List<RmpAssetGroup>> ListAssetGroups(ProjectId projectId, SceneId sceneId, bool throwOnError = false) => Offline<List<RmpAssetGroup>>(throwOnError);
        public Task<RmpAssetGroup> CreateAssetGroup(RmpAssetGroupInput input) => Offline<RmpAssetGroup>();
        public Task<RmpAssetGroup> CreateAssetGroupV2(RmpAssetGroupInputV2 input) => Offline<RmpAssetGroup>();
        public Task<RmpAssetGroup> UpdateAssetGroup(RmpAssetGroupInput input) => Offline<RmpAssetGroup>();
        public Task<RmpAssetGroup> DeleteAssetGroup(RmpAssetGroupInput input) => Offline<RmpAssetGroup>();

        // Textures
        public Task<List<RmpTexture>> ListSceneTextures(TeamId teamId, SceneId sceneId, bool throwOnError = false) => Offline<List<RmpTexture>>(throwOnError);
        public Task<List<RmpTexture>> ListTeamTextures(TeamId teamId) => Offline<List<RmpTexture>>();
        public Task<List<RmpTextureUploadUrl>> GetTextureUploadUrls(RmpTextureUrlInput input) => Offline<List<RmpTextureUploadUrl>>();
        public Task<RmpTexture> CreateTextureV2(RmpTextureInput input) => Offline<RmpTexture>();
        public Task<RmpTexture> UpdateTexture(RmpTextureInput input) => Offline<RmpTexture>();
        public Task<RmpTexture> DeleteTexture(RmpTextureInput input) => Offline<RmpTexture>();
        public string GetTextureURLForAsset(string textureId, AssetId assetId) => OfflineUrl();

        // Asset changes
        public Task<string> GetSignedUploadUrlAssetChanges(RmpGetUploadUrlAssetChangesInput input) => Offline<string>();
        public Task<RmpAssetChanges> LoadSceneAssetChanges(RmpLoadAssetChangesInput input) => Offline<RmpAssetChanges>();
        public Task<RmpAssetChanges> SyncSceneAssetChanges(RmpSyncAssetChangesInput input) => Offline<RmpAssetChanges>();

        // Presets
        public Task<List<RmpPreset>> ListPresets(TeamId teamId, bool throwOnError = false) => Offline<List<RmpPreset>>(throwOnError);
        public Task<RmpPreset> CreatePreset(RmpPresetInput input, bool throwOnError = false) => Offline<RmpPreset>(throwOnError);
        public Task<RmpPreset> UpdatePreset(RmpPresetInput input, bool throwOnError = false) => Offline<RmpPreset>(throwOnError);
        public Task<RmpPreset> DeletePreset(string presetId, TeamId teamId, bool throwOnError = false) => Offline<RmpPreset>(throwOnError);

        // Subscriptions
        public Task<bool> SubscribeToAssetEvents(TeamId teamId, Action<RmpAsset> onAsset) => NotSubscribed();
        public Task<bool> SubscribeToProjectEvents(TeamId teamId, Action<RmpProject> onProject) => NotSubscribed();
        public Task<bool> SubscribeToSceneEvents(TeamId teamId, Action<RmpScene> onScene) => NotSubscribed();
        public Task<bool> SubscribeToSceneAssetEvents(SceneId sceneId, Action<RmpAsset> onSceneAsset) => NotSubscribed();
        public void UnsubscribeToAssetEvents(TeamId teamId) { }
        public void UnsubscribeToProjectEvents(TeamId teamId) { }
        public void UnsubscribeToSceneEvents(TeamId teamId, Action<RmpScene> onScene) { }
        public void UnsubscribeToSceneAssetEvents(SceneId sceneId) { }
    }
}
