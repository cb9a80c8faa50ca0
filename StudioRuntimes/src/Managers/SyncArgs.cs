/*
 * Event argument types for sync connection status and sync progress; each value is set once in the
 * constructor and exposed read-only.
 */
using System;

namespace StudioRuntimes.Managers
{
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public SyncStatus status { get; }

        public ConnectionStatusChangedEventArgs(SyncStatus newStatus)
        {
            this.status = newStatus;
        }
    }
    
    /// <summary>
    /// Stores the four progress values as given, without checking that itemsSynced stays within
    /// totalItemsToSync or that progress falls in any range.
    /// </summary>
    public class SyncProgressChangedEventArgs : EventArgs
    {
        public float progress { get; private set; }
        public int totalItemsToSync { get; private set; }
        public int itemsSynced { get; private set; }
        public float currentSyncSpeed { get; private set; } 
        
        public SyncProgressChangedEventArgs(float progress, int totalItemsToSync, int itemsSynced, float currentSyncSpeed)
        {
            this.progress = progress;
            this.totalItemsToSync = totalItemsToSync;
            this.itemsSynced = itemsSynced;
            this.currentSyncSpeed = currentSyncSpeed;
        }
    }
}
