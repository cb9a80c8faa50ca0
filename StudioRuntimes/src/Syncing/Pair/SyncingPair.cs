/*
 * Pairs the local and online copies of one asset with a sync status, and picks which copy that
 * status refers to.
 */
namespace StudioRuntimes.Syncing.Pair
{
    internal struct SyncingPair<TAsset>
    {
        /// <summary>
        /// True for the five statuses describing a server-side change, including the diff and
        /// permanent-deletion variants.
        /// </summary>
        public bool IsOnlineChange => 
            status == SyncPairStatus.NewOnline || 
            status == SyncPairStatus.ModifiedOnline || 
            status == SyncPairStatus.DeletedOnline ||
            status == SyncPairStatus.ModifiedOnlineDiff ||
            status == SyncPairStatus.PermanentlyDeletedOnline;

        public TAsset localAsset { get; }

        public TAsset onlineAsset { get; }

        public SyncPairStatus status { get; }

        public SyncingPair(TAsset localAsset, TAsset onlineAsset, SyncPairStatus status)
        {
            this.localAsset = localAsset;
            this.onlineAsset = onlineAsset;
            this.status = status;
        }

        /// <summary>
        /// Local-side statuses return localAsset and online-side statuses return onlineAsset. The
        /// exception is PermanentlyDeletedOnline, which returns localAsset. Invalid,
        /// PermanentlyDeletedLocal, UpToDate and any unlisted value throw
        /// InvalidOperationException.
        /// </summary>
        public TAsset GetAsset()
        {
            return status switch
            {
                SyncPairStatus.Invalid => throw new System.InvalidOperationException(),
       
                SyncPairStatus.NewLocal =>
                    localAsset,
                SyncPairStatus.NewOnline =>
                    onlineAsset,
                
                SyncPairStatus.DeletedLocal =>
                    localAsset,
                SyncPairStatus.DeletedOnline =>
                    onlineAsset,
                
                SyncPairStatus.ModifiedLocal =>
                    localAsset,
                SyncPairStatus.ModifiedOnline =>
                    onlineAsset,

                SyncPairStatus.ModifiedLocalDiff =>
                    localAsset,
                SyncPairStatus.ModifiedOnlineDiff =>
                    onlineAsset,
                
                SyncPairStatus.PermanentlyDeletedLocal => throw new System.InvalidOperationException(),
                SyncPairStatus.PermanentlyDeletedOnline =>
                    localAsset,
                
                SyncPairStatus.UpToDate => throw new System.InvalidOperationException(),
                _ => throw new System.InvalidOperationException()
            };
        }
    }
}
