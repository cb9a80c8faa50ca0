/*
 * Holds the event payload for scene status changes, and a dashboard entry that pairs a project
 * with an optional scene, a sync status and the pair status it was created for. SetStatus stores
 * status and error, then raises onStatusUpdated.
 */
using System;
using JalvorixTeams.models;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{
    public class SyncStatusChangedEventArgs : EventArgs
    {
        public SyncItemStatus Status { get; }
        public Exception Error { get; }

        public SyncStatusChangedEventArgs(SyncItemStatus status, Exception error)
        {
            Status = status;
            Error = error;
        }
    }

    public class SyncingDashboardItem
    {
        public event EventHandler<SyncItemStatus> onStatusUpdated;

        public RmpAssetBase GetRmpAssetBase()
        {
            // Returns the scene when one is set, otherwise the project; the cast gives both
            // operands of ?? a common type.
            return (RmpAssetBase) Scene ?? Project;
        }

        public RmpProject Project { get; }
        public RmpScene Scene { get; }
        public SyncItemStatus status { get; private set; }
        public SyncPairStatus PairStatus { get; }
        public Exception Error { get; private set; }
        
        public SyncingDashboardItem(RmpProject project, RmpScene scene, SyncItemStatus status, SyncPairStatus pairStatus)
        {
            Project = project;
            Scene = scene;
            this.status = status;
            PairStatus = pairStatus;
        }

        public void SetStatus(SyncItemStatus status, Exception error = null)
        {
            this.status = status;
            Error = error;
            // Only the status goes to handlers; they read Error from the sender.
            onStatusUpdated?.Invoke(this, status);
        }
    }
}
