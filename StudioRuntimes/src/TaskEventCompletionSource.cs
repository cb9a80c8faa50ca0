/*
 * Turns the next occurrence of an event into a Task. The constructor subscribes a handler through
 * the given callback, and the first event whose arguments pass the optional filter completes Task
 * and unsubscribes the handler. With an expected value, only arguments equal to it by Equals
 * count.
 */
using System;
using System.Threading.Tasks;

namespace StudioRuntimes {
    public class TaskEventCompletionSource<TEventArgs> {

        private readonly TaskCompletionSource<TEventArgs> eventArrived = new TaskCompletionSource<TEventArgs>();
        private readonly Action<EventHandler<TEventArgs>> unsubscribe;
        private readonly TEventArgs expectedValue;
        private readonly bool isExpectedValueSet;

        public TaskEventCompletionSource(Action<EventHandler<TEventArgs>> subscribe,
            Action<EventHandler<TEventArgs>> unsubscribe) {
            this.unsubscribe = unsubscribe;
            isExpectedValueSet = false;
            subscribe(Subscription);
        }

        public TaskEventCompletionSource(Action<EventHandler<TEventArgs>> subscribe,
            Action<EventHandler<TEventArgs>> unsubscribe,
            TEventArgs expectedValue) {
            this.unsubscribe = unsubscribe;
            this.expectedValue = expectedValue;
            isExpectedValueSet = true;
            subscribe(Subscription);
        }

        public Task<TEventArgs> Task => eventArrived.Task;

        /// <summary>
        /// Each read builds a new delegate, yet unsubscribing still removes the one that was added,
        /// because delegate equality compares target and method and both match here. TrySetResult
        /// ignores any later event.
        /// </summary>
        private EventHandler<TEventArgs> Subscription {
            get {
                return new EventHandler<TEventArgs>((s, e) => {
                    if (isExpectedValueSet && !e.Equals(expectedValue)) {
                        return;
                    }
                    eventArrived.TrySetResult(e);
                    unsubscribe(Subscription);
                });
            }
        }
    }
}
