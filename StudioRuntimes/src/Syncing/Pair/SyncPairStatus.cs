namespace StudioRuntimes.Syncing.Pair
{
    /// <summary>
    /// How a local and an online copy of one item relate, and so which way a sync must go.
    /// </summary>
    public enum SyncPairStatus
    {
        Invalid,
        UpToDate,
        NewLocal,
        NewOnline,
        DeletedLocal,
        DeletedOnline,
        ModifiedLocal,
        ModifiedOnline,
        ModifiedLocalDiff,
        ModifiedOnlineDiff,
        PermanentlyDeletedLocal,
        PermanentlyDeletedOnline,
        NewAssets,
        ExistingAssets,
        PendingFirstPush,
        PendingPush
    }
}
