/*
 * Holds timestamped property changes to scene assets and their sync bookkeeping. A change built
 * locally gets a fresh GUID id and a zero sync timestamp, while one rebuilt from JSON keeps its
 * stored values. Changes are gathered into either a mutable batch or a read-only batch, each
 * carrying a last-sync timestamp. A separate record reports one change's syncing status by id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Entities.Connection;

namespace StudioRuntimes.FileAPI.Scene
{
    public class SceneAssetModification
    {
        public string id { get; set; }
        public long timestamp { get; }
        public int Index { get; }
        public long syncTimestamp { get; set; }
        
        public SerializedPropertyChange propertyChange { get;}

        /// <summary>
        /// A new GUID string is generated on every call, so two changes with equal timestamp and
        /// index still get distinct ids; syncTimestamp starts at 0.
        /// </summary>
        public SceneAssetModification(long timestamp, int index, SerializedPropertyChange propertyChange) : this(System.Guid.NewGuid().ToString(), timestamp, index, 0, propertyChange)
        {
        }
        
        /// <summary>
        /// System.Text.Json uses this constructor to fill timestamp, Index and propertyChange,
        /// which have no setters and so could not be set any other way.
        /// </summary>
        [JsonConstructor]
        public SceneAssetModification(string id, long timestamp, int index, long syncTimestamp, SerializedPropertyChange propertyChange)
        {
            this.id = id;
            this.timestamp = timestamp;
            Index = index;
            this.propertyChange = propertyChange;
            this.syncTimestamp = syncTimestamp;
        }
        
    }
    
    public class AssetModificationSyncingStatus
    {
        public string Id { get; }
        public SyncingStatus SyncingStatus { get; }
        public long SyncTimestamp { get; }

        public AssetModificationSyncingStatus(string id, SyncingStatus syncingStatus, long syncTimestamp)
        {
            this.Id = id;
            this.SyncingStatus = syncingStatus;
            this.SyncTimestamp = syncTimestamp;
        }
    }
    
    public class SceneAssetModifications
    {
        public long lastSyncTimestamp { get; set; }
        public List<SceneAssetModification> assetChanges { get; set; } = new();
    }
    
    public class SceneAssetSyncedModifications
    {
        public long lastSyncTimestamp { get; }
        public List<SceneAssetModification> assetChanges { get; }
        
        
        public SceneAssetSyncedModifications(long lastSyncTimestamp, List<SceneAssetModification> assetChanges = null)
        {
            this.lastSyncTimestamp = lastSyncTimestamp;
            // A null argument becomes an empty list, so assetChanges is never null after
            // construction.
            this.assetChanges = assetChanges ?? new();
        }
    }
}
