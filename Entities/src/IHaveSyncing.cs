/*
 * Declares syncing state: in-progress and failed flags, their setters, and a change event carrying
 * a bool.
 */
using System;

namespace Entities
{
    public interface IHaveSyncing
    {
        event EventHandler<bool> onSyncingChanged;

        bool isSyncing { get; }

        bool isSyncingFailed { get; }

        void SetIsSyncing(bool isSyncing);

        void SetSyncingComplete();

        void SetSyncingFailed();
    }
}
