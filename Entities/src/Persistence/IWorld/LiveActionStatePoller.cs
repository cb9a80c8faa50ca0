/*
 * Decides for each watched live action whether it is still receiving data, by checking how long
 * ago its last timestamp was against a timeout. The live actions come from an EventList whose add
 * and remove events keep _observingLiveActions in step, and each tracked action is linked back to
 * this poller. A thread-pool timer rechecks every tracked action and exists only while that list
 * has at least one entry. When the computed state differs from what the action reports, the
 * action's own state-change event fires, followed by OnLiveActionLiveChanged with the current
 * world as sender. _liveActionLock guards the tracked list and every state check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveActions;
using Jalvorix.Configuration;
using Serilog;

namespace Entities.Persistence.IWorld
{
    public class LiveActionStatePoller : IDisposable
    {
        /// <summary>
        /// Default age, in seconds, after which a live action counts as no longer live; the
        /// settings value can override it.
        /// </summary>
        private const int LIVE_TIMEOUT_IN_SECONDS = 3;

        /// <summary>
        /// Default timer period in milliseconds between full state checks; the settings value can
        /// override it.
        /// </summary>
        private const int LIVE_ENTITY_STATE_CHECK_WAITING_TIME_IN_MS = 3000;

        private readonly List<BaseLiveAction> _observingLiveActions = new List<BaseLiveAction>();
        private readonly object _liveActionLock = new object();
        private IWorldOfEntities _world;
        private readonly AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// The list whose add and remove events this poller is subscribed to; it is swapped by
        /// UpdateActionsEventList and set to null on Dispose.
        /// </summary>
        private EventList<BaseLiveAction> _connectedSceneLiveActions;

        private Timer _liveEntityStateCheckTimer;

        private bool _isDisposed = false;
        private readonly ILogger _logger;
        private readonly int _liveTimeOutInSeconds;
        private readonly int _liveEntityStateCheckWaitingTimeInMs;

        public event EventHandler<LiveActionLiveChangeArgs> OnLiveActionLiveChanged;

        public LiveActionStatePoller(ILogger logger, IWorldOfEntities world, EventList<BaseLiveAction> liveActions) : this(logger, world, liveActions, SettingsManager.Current)
        { }

        public LiveActionStatePoller(ILogger logger, IWorldOfEntities world, EventList<BaseLiveAction> liveActions, ISettings settings)
        {
            _logger = logger?.ForContext<LiveActionStatePoller>() ?? Abstractions.Helper.Logger.GetLogger<LiveActionStatePoller>();

            _world = world;

            // Both tuning values are read once here, with the constants passed as defaults, so
            // changing the settings later has no effect on this instance.
            _liveTimeOutInSeconds = settings.GetValue("Debug:LiveActionStatePoller_liveTimeOutInSeconds", LIVE_TIMEOUT_IN_SECONDS);
            _liveEntityStateCheckWaitingTimeInMs = settings.GetValue("Debug:LiveActionStatePoller_liveEntityStateCheckWaitingTimeInMs",
                LIVE_ENTITY_STATE_CHECK_WAITING_TIME_IN_MS);

            // Subscribes to the initial list and starts the timer at once if that list already
            // holds actions.
            UpdateActionsEventList(liveActions);
        }

        public void SetWorld(IWorldOfEntities world)
        {
            // Only changes the sender passed to later OnLiveActionLiveChanged events; tracked
            // actions are left as they are.
            _world = world;
        }

        public void UpdateActionsEventList(EventList<BaseLiveAction> newLiveActions, bool doReplace = false)
        {
            // Detaching from the previous list first stops its later adds and removes from
            // reaching this poller after the switch.
            if (_connectedSceneLiveActions != null)
            {
                _connectedSceneLiveActions.onItemAdded -= LiveActionsOnItemAdded;
                _connectedSceneLiveActions.onItemRemoved -= LiveActionsOnItemRemoved;
            }

            // Without doReplace, actions tracked from the previous list stay tracked and keep
            // being polled alongside the new ones.
            if (doReplace)
            {
                lock (_liveActionLock)
                {
                    _observingLiveActions.Clear();
                }
            }

            _connectedSceneLiveActions = newLiveActions;

            // Existing entries go through the same add handler as later additions, so each one is
            // checked, linked to this poller and skipped with a warning if its guid is already
            // tracked. newLiveActions must not be null, because Count is read here.
            if (newLiveActions.Count > 0)
            {
                foreach (BaseLiveAction liveAction in newLiveActions)
                {
                    LiveActionsOnItemAdded(this, liveAction);
                }
            }

            _connectedSceneLiveActions.onItemAdded += LiveActionsOnItemAdded;
            _connectedSceneLiveActions.onItemRemoved += LiveActionsOnItemRemoved;

            CheckItsTimeToRunTimer();
        }

        /// <summary>
        /// Check if either we need to enable the timer to run since there are devices connected
        /// or if we need to stop all the timers since there is no active recording and no inputs to monitor
        /// </summary>
        private void CheckItsTimeToRunTimer()
        {
            if (_liveEntityStateCheckTimer == null && _observingLiveActions != null && _observingLiveActions.Count > 0)
            {
                // Due time 0 runs the first check right away, then again every period; with the
                // default of 3000 ms that is 0 ms, 3000 ms, 6000 ms and so on.
                _liveEntityStateCheckTimer = new Timer(CheckSyncedLiveEntityState, _autoResetEvent, 0, _liveEntityStateCheckWaitingTimeInMs);
            }
            else if (_liveEntityStateCheckTimer != null)
            {
                // A running timer is stopped only once the list is empty; while actions remain it
                // keeps its original period.
                if (_observingLiveActions == null || _observingLiveActions.Count == 0)
                {
                    _liveEntityStateCheckTimer?.Dispose();

                    _liveEntityStateCheckTimer = null;
                }
            }
        }

        /// <summary>
        /// Periodically check if the observed live actions are still receiving inputs
        /// </summary>
        private void CheckSyncedLiveEntityState(object state)
        {
            // The lock is held for the whole pass, so adds and removes wait until every action has
            // been checked, and event handlers run while the lock is held.
            lock (_liveActionLock)
            {
                foreach (BaseLiveAction observingLiveAction in _observingLiveActions)
                {
                    CheckOnLiveEntityState(observingLiveAction);
                }
            }
        }

        public void RunSafeCheckForLiveAction(BaseLiveAction liveAction)
        {
            lock (_liveActionLock)
            {
                CheckOnLiveEntityState(liveAction);
            }
        }

        // Note: Needs to run with a lock on _liveActionLock
        private bool CheckOnLiveEntityState(BaseLiveAction baseLiveAction)
        {
            // Compares ticks against seconds scaled by ticks per second. For example, with
            // Frequency 10,000,000 and a 3 s timeout the limit is 30,000,000 ticks, so a timestamp
            // 25,000,000 ticks old is live and one 31,000,000 ticks old is not.
            bool isCurrentlySyncedEntityLive =
                Stopwatch.GetTimestamp() - baseLiveAction.LastSystemTimestamp <
                _liveTimeOutInSeconds * Stopwatch.Frequency;

            // Events fire only on a transition, so repeated checks of an unchanged action raise
            // nothing.
            if (isCurrentlySyncedEntityLive != baseLiveAction.IsDataReceiverLive())
            {
                baseLiveAction.FireOnDataReceiverStateChangedEvent(isCurrentlySyncedEntityLive);
                OnLiveActionLiveChanged?.Invoke(_world, new LiveActionLiveChangeArgs(baseLiveAction, isCurrentlySyncedEntityLive));
            }

            return isCurrentlySyncedEntityLive;
        }

        private void LiveActionsOnItemAdded(object sender, BaseLiveAction baseLiveAction)
        {
            bool anyChanges = false;

            lock (_liveActionLock)
            {
                // Duplicates are found by guid, not by reference, so a different object with an
                // already tracked guid is rejected.
                if (_observingLiveActions.Find(e => e.guid == baseLiveAction.guid) == null)
                {
                    // Checking before adding lines the action's receiver state up with its
                    // timestamp right away, without waiting for the next timer tick.
                    CheckOnLiveEntityState(baseLiveAction);
                    _observingLiveActions.Add(baseLiveAction);
                    anyChanges = true;

                    baseLiveAction.AssignStatePoller(this);
                }
            }

            if (anyChanges)
            {
                // The timer check runs outside the lock and only after a real addition; a rejected
                // duplicate only logs.
                CheckItsTimeToRunTimer();
            }
            else
            {
                _logger.Warning("Live Action Inputs Poller: Tried to add existing BaseLiveAction " + baseLiveAction.name + " to Concurrent Dictionary");
            }
        }

        private void LiveActionsOnItemRemoved(object sender, BaseLiveAction baseLiveAction)
        {
            bool anyChanges = false;

            lock (_liveActionLock)
            {
                // Lookup is by guid, but the matching entry is removed with List.Remove, which
                // matches by Equals.
                if (_observingLiveActions.Find(e => e.guid == baseLiveAction.guid) != null)
                {
                    _observingLiveActions.Remove(baseLiveAction);
                    anyChanges = true;

                    // Unlinks the action from this poller, mirroring the AssignStatePoller(this)
                    // call made on addition.
                    baseLiveAction.AssignStatePoller(null);
                }
            }

            if (anyChanges)
            {
                CheckItsTimeToRunTimer();
            }
            else
            {
                _logger.Warning("Live Action Inputs Poller: Tried to remove non-existing BaseLiveAction " + baseLiveAction.name + " from Concurrent Dictionary");
            }
        }

        ~LiveActionStatePoller()
        {
            // Finalizer path: it skips detaching from the event list but still disposes the timer
            // and the wait handle.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls, or a Dispose followed by finalization, do nothing.
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                if (_connectedSceneLiveActions != null)
                {
                    _connectedSceneLiveActions.onItemAdded -= LiveActionsOnItemAdded;
                    _connectedSceneLiveActions.onItemRemoved -= LiveActionsOnItemRemoved;
                }

                _connectedSceneLiveActions = null;
            }

            _liveEntityStateCheckTimer?.Dispose();
            _autoResetEvent?.Dispose();

            _isDisposed = true;
        }
    }
}
