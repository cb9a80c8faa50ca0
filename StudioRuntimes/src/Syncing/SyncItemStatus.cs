namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Progress of one item (scene asset, dashboard item or scene) through a sync.
    /// </summary>
    public enum SyncItemStatus
    {
        Pending,
        InProgress,
        Completed,
        Failed
    }
}
