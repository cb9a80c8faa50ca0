using System;
using System.Collections.Generic;
using EntityTypes;

namespace Entities.Persistence.IWorld
{
    /// <summary>
    /// Handle all events that are getting invoked during the fire
    /// </summary>
    public class EventFire
    {
        private readonly object threadLock = new object();
        /// <summary>
        /// A HashSet, so registering the same delegate twice before Fire runs it once. Iteration
        /// order is not fixed.
        /// </summary>
        private HashSet<Action<TimeLong>> queueWithEventsToFire = new HashSet<Action<TimeLong>>();

        public void Register(Action<TimeLong> action)
        {
            lock (threadLock)
            {
                queueWithEventsToFire.Add(action);
            }
        }

        /// <summary>
        /// The set is swapped under the lock and run outside it, so actions may call Register;
        /// those land in the next Fire. If an action throws, the rest of this batch is dropped.
        /// </summary>
        public void Fire(TimeLong currentTime)
        {
            HashSet<Action<TimeLong>> queue;
            lock (threadLock)
            {
                queue = queueWithEventsToFire;
                queueWithEventsToFire = new HashSet<Action<TimeLong>>();
            }

            foreach (var action in queue)
            {
                action(currentTime);
            }
        }

        /// <summary>
        /// Clear the events to fire. Do this for example during the world vacuum
        /// </summary>
        public void Clear()
        {
            // Does not affect a batch already taken by a running Fire.
            lock(threadLock)
            {
                queueWithEventsToFire.Clear();
            }
        }
    }
}
