// Stand-in for the cloud client library's base records of the team's synced items (the library is
// not in this repository): plain data with the fields the Studio reads and writes.
using JalvorixTeams.models.ValueObjects;
using Newtonsoft.Json;

namespace JalvorixTeams.models
{
    /// <summary>What every synced item of a team carries: who made it, when, and whether it is deleted.</summary>
    public abstract class RmpAssetBase
    {
        /// <summary>The item's own id, as the key syncing matches local and online items on.</summary>
        [JsonIgnore]
        public abstract string ID { get; }

        public string name { get; set; }
        public UserId created_by { get; set; }
        public long created_at { get; set; }
        public long last_modified { get; set; }
        public bool is_deleted { get; set; }
        public string operation { get; set; }

        /// <summary>When this item was last synced from this machine; local bookkeeping, not sent to the server.</summary>
        public long localSyncTimestamp { get; set; }

        public void SetDeleted(bool isDeleted)
        {
            is_deleted = isDeleted;
        }

        protected void CopyBaseFrom(RmpAssetBase other)
        {
            name = other.name;
            created_by = other.created_by;
            created_at = other.created_at;
            last_modified = other.last_modified;
            is_deleted = other.is_deleted;
            operation = other.operation;
            localSyncTimestamp = other.localSyncTimestamp;
        }
    }

    /// <summary>An item that belongs to one scene of a project of a team.</summary>
    public abstract class RmpSceneAssetBase : RmpAssetBase
    {
        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public AssetId asset_id { get; set; }

        protected void CopySceneAssetFrom(RmpSceneAssetBase other)
        {
            CopyBaseFrom(other);
            team_id = other.team_id;
            project_id = other.project_id;
            scene_id = other.scene_id;
            asset_id = other.asset_id;
        }
    }
}
