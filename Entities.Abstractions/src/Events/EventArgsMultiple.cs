/*
 * An event payload that pairs a value from before a change with the value after it; both are fixed
 * once built.
 */
using System;
namespace Entities.Abstractions.Events
{
    public class EventArgsMultiple<T> : EventArgs
    {
        public T previousValue { get; private set; }
        public T nextValue { get; private set; }
        public EventArgsMultiple(T previousValue,T nextValue)
        {
            this.previousValue = previousValue;
            this.nextValue = nextValue;
        }
    }
}
