/*
 * Tracks the sync state of one scene asset: its status, the pair status it was created for, the
 * last error, and a progress reporter.
 */
using System;
using JalvorixTeams.models;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{
    public class SyncingSceneItem
    {
        public event EventHandler<SyncItemStatus> onStatusUpdated;
        public RmpSceneAssetBase RmpSceneAsset { get; private set; }
        public SyncItemStatus status { get; private set; }
        public SyncPairStatus PairStatus { get; }
        public Exception Error { get; private set; }

        public SyncingItemProgress Progress { get; set; }
        
        public SyncingSceneItem(RmpSceneAssetBase rmpSceneAsset, SyncItemStatus status, SyncPairStatus pairStatus)
        {
            RmpSceneAsset = rmpSceneAsset;
            this.status = status;
            PairStatus = pairStatus;
            
            // Each item starts with its own reporter; because Progress is settable, replacing it
            // leaves handlers on the old reporter without updates.
            Progress = new SyncingItemProgress();
        }

        public void SetStatus(SyncItemStatus status, Exception error = null)
        {
            this.status = status;
            Error = error;
            onStatusUpdated?.Invoke(this, status);
        }
    }
}
