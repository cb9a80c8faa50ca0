/*
 * Tracks the sync state of one scene, identified by team, project and scene ids, plus an event
 * list of its per-item sync entries. Status and Error change only through SetSyncStatus or
 * SetFailedStatus. Each of those raises onSyncStatusChanged after both values are stored, so
 * handlers see the new state.
 */
using System;
using Entities.Abstractions.Generics;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.Syncing
{
    public class SyncedScene
    {
        public event EventHandler<SyncStatusChangedEventArgs> onSyncStatusChanged;

        public TeamId teamId { get; }
        public ProjectId projectId { get; }
        public SceneId sceneId { get; }
        public SyncItemStatus Status { get; private set; }
        public Exception Error { get; private set; }
        
        
        /// <summary>
        /// Getter-only and set here, so an instance keeps this one list for its whole life; the
        /// constructor only appends to it.
        /// </summary>
        public EventList<SyncingSceneItem> syncingItems { get; } = new EventList<SyncingSceneItem>();

        public SyncedScene(TeamId teamId, ProjectId projectId, SceneId sceneId, SyncItemStatus status, System.Collections.Generic.IEnumerable<SyncingSceneItem> items = null)
        {
            this.teamId = teamId;
            this.projectId = projectId;
            this.sceneId = sceneId;
            Status = status;

            if (items != null)
            {
                syncingItems.AddRange(items);
            }
        }

        public void SetSyncStatus(SyncItemStatus status, Exception error = null)
        {
            Status = status;
            // A null error, the default, clears any error left by an earlier failure.
            Error = error;
            onSyncStatusChanged?.Invoke(this, new SyncStatusChangedEventArgs(Status, Error));
        }

        public void SetFailedStatus(Exception error)
        {
            Status = SyncItemStatus.Failed;
            Error = error;
            onSyncStatusChanged?.Invoke(this, new SyncStatusChangedEventArgs(Status, Error));
        }
    }
}
