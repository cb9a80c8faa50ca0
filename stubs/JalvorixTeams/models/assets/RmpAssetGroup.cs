// Stand-in for the cloud client library's RmpAssetGroup (the library is not in this repository): a
// group of assets of a scene, such as the takes of a clip group.
using System.Collections.Generic;
using JalvorixTeams.models.ValueObjects;

namespace JalvorixTeams.models.assets
{
    public class RmpAssetGroup : RmpSceneAssetBase
    {
        public override string ID => group_id;

        public string group_id { get; set; }
        public List<AssetId> asset_ids { get; set; }

        /// <summary>The assets of the group as the server created them, in the order they were sent.</summary>
        public List<RmpAsset> assets { get; set; }

        /// <summary>When this group was last changed on this machine; local bookkeeping.</summary>
        public long localLastModified { get; set; }

        /// <summary>Copies every field of the other group into this one and returns this one.</summary>
        public RmpAssetGroup UpdateFrom(RmpAssetGroup other)
        {
            CopySceneAssetFrom(other);
            group_id = other.group_id;
            asset_ids = other.asset_ids;
            assets = other.assets;
            localLastModified = other.localLastModified;
            return this;
        }
    }

    public class RmpCopySampleAssetsResult
    {
        public RmpProject destination_project { get; set; }
        public RmpScene destination_scene { get; set; }
    }
}
