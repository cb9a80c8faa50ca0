/*
 * An event payload that pairs an item with a position; EventList and EventStack pass it when an
 * item is added or removed.
 */
using System;
namespace Entities.Abstractions.Events
{
    public class EventArgsObjectIndex<T> : EventArgs
    {
        public T value { get; private set; }
        public int index { get; private set; }
        public EventArgsObjectIndex(T value,int index)
        {
            this.value = value;
            this.index = index;
        }
    }
}
