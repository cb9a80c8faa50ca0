// Stand-in for the cloud client library's request inputs (the library is not in this repository):
// plain data a request would send.
using System.Collections.Generic;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;

namespace JalvorixTeams.models.inputs
{
    public class RmpAssetUrlInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }

        /// <summary>True for an upload URL, false for a download URL.</summary>
        public bool upload { get; set; }

        /// <summary>Set for a multipart upload.</summary>
        public RmpMultipartUrlInput multipart { get; set; }
    }

    public class RmpMultipartUrlInput
    {
        public int file_size_mb { get; set; }
    }

    public class RmpMultipartPartInput
    {
        public RmpMultipartPartInput(string e_tag)
        {
            this.e_tag = e_tag;
        }

        public string e_tag { get; set; }
    }

    public class RmpCreateAsset
    {
        public RmpCreateAsset(RmpAssetType assetType, RmpAssetSubType assetSubType, RmpClipSubType clipSubType)
        {
            asset_type = RmpAsset.GetRmpAssetTypeString(assetType);
            asset_subtype = RmpAsset.GetRmpSubAssetTypeString(assetSubType);
            clip_subtype = RmpAsset.GetRmpClipSubTypeString(clipSubType);
        }

        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }
        public FolderId folder_id { get; set; }
        public string folder_path { get; set; }
        public string name { get; set; }
        public string asset_type { get; }
        public string asset_subtype { get; }
        public string clip_subtype { get; }
        public UserId created_by { get; set; }
        public long created_at { get; set; }
        public long last_modified { get; set; }
        public long file_last_modified { get; set; }

        /// <summary>The id of the uploaded file the asset is made from.</summary>
        public string temp_id { get; set; }

        public string multipart_key { get; set; }
        public string multipart_upload_id { get; set; }
        public RmpMultipartPartInput[] multipart_parts { get; set; }
    }

    public class RmpAssetInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }
        public FolderId folder_id { get; set; }
        public string folder_path { get; set; }
        public string name { get; set; }
        public string asset_type { get; set; }
        public string clip_subtype { get; set; }
        public string take_metadata { get; set; }
        public long created_at { get; set; }
        public long last_modified { get; set; }
        public bool is_deleted { get; set; }
    }

    public class RmpAssetGroupInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public string group_id { get; set; }
        public string name { get; set; }
        public AssetId[] asset_ids { get; set; }
        public long last_modified { get; set; }
        public bool is_deleted { get; set; }
    }

    /// <summary>A group created together with its assets in one request.</summary>
    public class RmpAssetGroupInputV2
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public string group_id { get; set; }
        public string name { get; set; }
        public RmpCreateAsset[] assets { get; set; }
    }

    public class RmpTextureInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }
        public string texture_id { get; set; }
        public string name { get; set; }
        public string md5 { get; set; }
        public long created_at { get; set; }
        public long last_modified { get; set; }
        public bool is_deleted { get; set; }
    }

    public class RmpTextureUrlInput
    {
        public TeamId team_id { get; set; }
        public AssetId asset_id { get; set; }
        public string[] texture_ids { get; set; }
    }

    public class RmpCreateProject
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public string name { get; set; }
        public UserId created_by { get; set; }
        public long created_at { get; set; }
        public long last_modified { get; set; }
    }

    public class RmpProjectInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public string name { get; set; }
        public long last_modified { get; set; }
        public bool is_deleted { get; set; }
    }

    public class RmpCreateScene
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public TeamId source_team_id { get; set; }
        public ProjectId source_project_id { get; set; }
        public SceneId source_scene_id { get; set; }
        public string name { get; set; }
        public UserId created_by { get; set; }
        public long created_at { get; set; }
        public long last_modified { get; set; }
    }

    public class RmpSceneInput
    {
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public string name { get; set; }
        public long last_modified { get; set; }
        public bool is_deleted { get; set; }
    }

    public class RmpCopySceneInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public TeamId target_team_id { get; set; }
        public ProjectId target_project_id { get; set; }
        public string target_scene_name { get; set; }
        public UserId target_scene_created_by { get; set; }
    }

    public class RmpCopySampleAssetsInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
    }

    public class RmpProjectSceneThumbnailInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public bool is_scene_thumb { get; set; }
        public string base64_string { get; set; }
    }

    public class RmpGetUploadUrlAssetChangesInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }
    }

    public class RmpLoadAssetChangesInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }
        public long last_synced_timestamp { get; set; }
    }

    /// <summary>Local changes of one asset, inline (change_list) or as a gzip JSON file at changes_s3_url.</summary>
    public class RmpSyncAssetChangesInput
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }
        public string changes_s3_url { get; set; }
        public List<RmpAssetChangeInput> change_list { get; set; }
        public long last_synced_timestamp { get; set; }
    }

    public class RmpAssetChangeInput
    {
        public string Id { get; set; }
        public int Index { get; set; }
        public string property_path { get; set; }

        /// <summary>The serialized property change, base64.</summary>
        public string property_data { get; set; }

        public long client_ts { get; set; }
    }

    public class RmpTeamUsersLastSeenInput
    {
        public TeamId team_id { get; set; }
    }

    public class RmpPromoTileInput
    {
        public TeamId team_id { get; set; }

        /// <summary>The user's offset from UTC in hours.</summary>
        public int utc_offset { get; set; }
    }

    public class RmpPresetInput
    {
        public TeamId team_id { get; set; }
        public string preset_id { get; set; }
        public UserId UserId { get; set; }
        public RmpPresetType PresetType { get; set; }
        public string name { get; set; }
        public string preset_data { get; set; }
        public UserId created_by { get; set; }
        public long created_at { get; set; }
        public long last_modified { get; set; }
        public bool is_deleted { get; set; }
    }

    /// <summary>One analytics event, as stored until it is sent.</summary>
    public class RmpMixpanelInput
    {
    }

    public class RmpBatchEventInput
    {
        public RmpMixpanelInput[] events { get; set; }
    }
}
