namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Which of the three syncers finished, in SyncingCompletedArgs.
    /// </summary>
    public enum SyncerType
    {
        SCENE,
        DASHBOARD,
        TEAM
    }
}
