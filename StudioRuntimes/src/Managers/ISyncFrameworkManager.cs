/*
 * Reports syncing state: a four-value SyncStatus, events for connection, progress and completion,
 * the last sync and token expiry dates, and event lists of dashboard items and synced scenes.
 */
using Entities.Abstractions.Generics;
using StudioRuntimes.Syncing;
using System;

namespace StudioRuntimes.Managers
{
    public enum SyncStatus
    {
        Offline,
        Online,
        Syncing,
        Error
    }

    public interface ISyncFrameworkManager
    {
        event EventHandler<ConnectionStatusChangedEventArgs> onConnectionStateChanged;
        event EventHandler<SyncProgressChangedEventArgs> onSyncProgressUpdated;
        event EventHandler<SyncingCompletedArgs> onSyncingCompleted;

        SyncStatus syncStatus { get; }

        /// <summary>
        /// Nullable, unlike GetTokenExpirationDate, so it may return no date.
        /// </summary>
        System.DateTime? GetLastSyncedDate();

        System.DateTime GetTokenExpirationDate();

        EventList<SyncingDashboardItem> GetDashboardSyncingItems();

        EventList<SyncedScene> GetSceneSyncingData();
    }
}
