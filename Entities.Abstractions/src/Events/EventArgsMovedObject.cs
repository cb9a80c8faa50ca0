/*
 * Carries one moved item together with the index it was taken from and the index it was placed at,
 * as EventList.MoveObject raises it.
 */
using System;

namespace Entities.Abstractions.Events
{
    public class EventArgsMovedObject<T> : EventArgs
    {
        public T value { get; private set; }
        public int previousIndex { get; private set; }
        public int nextIndex { get; private set; }
        
        public EventArgsMovedObject(T value, int previousIndex, int nextIndex)
        {
            this.value = value;
            this.previousIndex = previousIndex;
            this.nextIndex = nextIndex;
        }
    }
}
