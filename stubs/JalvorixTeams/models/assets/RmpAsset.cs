// Stand-in for the cloud client library's RmpAsset (the library is not in this repository): the record
// of one asset of a scene (an entity, a take, a folder, ...).
using System;
using System.Collections.Generic;
using JalvorixTeams.models.ValueObjects;
using Newtonsoft.Json;

namespace JalvorixTeams.models.assets
{
    public class RmpAsset : RmpSceneAssetBase
    {
        public RmpAsset()
        {
        }

        public RmpAsset(RmpAsset other)
        {
            UpdateFrom(other);
        }

        public override string ID => asset_id?.Value;

        public FolderId folder_id { get; set; }
        public string folder_path { get; set; }
        public string asset_type { get; set; }
        public string asset_subtype { get; set; }
        public string clip_subtype { get; set; }
        public string take_metadata { get; set; }
        public List<RmpTeamTag> team_tags { get; set; }
        public string temp_id { get; set; }
        public long file_last_modified { get; set; }
        public int thumb_size_jpg { get; set; }
        public int thumb_size_png { get; set; }
        public int thumb_size_entities { get; set; }
        public int fbx_size { get; set; }
        public long server_sync_ts { get; set; }

        /// <summary>When this asset was last changed on this machine; local bookkeeping.</summary>
        public long localLastModified { get; set; }

        [JsonIgnore]
        public RmpAssetType AssetType => ParseName<RmpAssetType>(asset_type);

        [JsonIgnore]
        public RmpAssetSubType AssetSubType => ParseName<RmpAssetSubType>(asset_subtype);

        [JsonIgnore]
        public RmpClipSubType ClipSubType => ParseName<RmpClipSubType>(clip_subtype);

        /// <summary>Copies every field of the other asset into this one and returns this one.</summary>
        public RmpAsset UpdateFrom(RmpAsset other)
        {
            CopySceneAssetFrom(other);
            folder_id = other.folder_id;
            folder_path = other.folder_path;
            asset_type = other.asset_type;
            asset_subtype = other.asset_subtype;
            clip_subtype = other.clip_subtype;
            take_metadata = other.take_metadata;
            team_tags = other.team_tags;
            temp_id = other.temp_id;
            file_last_modified = other.file_last_modified;
            thumb_size_jpg = other.thumb_size_jpg;
            thumb_size_png = other.thumb_size_png;
            thumb_size_entities = other.thumb_size_entities;
            fbx_size = other.fbx_size;
            server_sync_ts = other.server_sync_ts;
            localLastModified = other.localLastModified;
            return this;
        }

        /// <summary>The asset_type string of a type: its name in upper case, as the server writes it.</summary>
        public static string GetRmpAssetTypeString(RmpAssetType assetType) => assetType.ToString().ToUpperInvariant();

        public static string GetRmpSubAssetTypeString(RmpAssetSubType assetSubType) => assetSubType.ToString().ToUpperInvariant();

        public static string GetRmpClipSubTypeString(RmpClipSubType clipSubType) => clipSubType.ToString().ToUpperInvariant();

        /// <summary>
        /// The type an asset of this type is stored as (MessagePack), found by name among the loaded
        /// assemblies: the library does not reference the entity model itself.
        /// </summary>
        public static Type GetReflectedMessagePackType(RmpAssetType assetType)
        {
            string typeName;
            if (assetType != 0 && RmpAssetType.scene.HasFlag(assetType)) typeName = "Entities.Entity";
            else if (assetType is RmpAssetType.TAKE or RmpAssetType.CLIP_ANIMSENSOR or RmpAssetType.CLIP_ANIMJOINT) typeName = "Entities.Animation.BaseClip";
            else if (assetType == RmpAssetType.CLIPGROUP) typeName = "Entities.Animation.ClipPlayer.ClipGroup";
            else if (assetType == RmpAssetType.ACTION_LIVE) typeName = "Entities.Animation.Actions.LiveActions.BaseLiveAction";
            else throw new NotSupportedException($"No stored type for asset type {assetType}.");

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(typeName, false);
                if (type != null) return type;
            }

            throw new TypeLoadException($"Type {typeName} for asset type {assetType} is not loaded.");
        }

        private static T ParseName<T>(string name) where T : struct, Enum =>
            Enum.TryParse(name, true, out T value) ? value : default;
    }
}
