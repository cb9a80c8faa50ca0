using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Components.Locomotion.LocomotionEngine2Five
{
    /// <summary>
    /// Gets filled new items and delete the oldest if full
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] buffer;
        private int head;
        private int count;

        public CircularBuffer(int capacity)
        {
            buffer = new T[capacity];
        }

        public void Push(T item)
        {
            buffer[head] = item;
            // Head wraps to 0 after the last slot, so with capacity 4 four pushes leave head at 0
            // and the next push overwrites the oldest item.
            head = (head + 1) % buffer.Length;
            // Count saturates at capacity; once full, every push replaces the oldest item instead
            // of growing.
            count = Math.Min(count + 1, buffer.Length);
        }

        public int Count
        {
            get { return count; }
        }

        public T GetFromEnd(int offset)
        {
            // Offset 0 is the newest item. Adding the length keeps the dividend non-negative; with
            // capacity 4, head 0 and offset 1 the index is 2. Offsets at or beyond Count return
            // stale or default slots.
            int index = (head - 1 - offset + buffer.Length) % buffer.Length;
            return buffer[index];
        }

        /// <summary>
        /// Returns elements from Oldest to Newest
        /// </summary>
        public IEnumerable<T> GetRange(int oldestOffset, int newestOffset = 0)
        {
            // Walks from the larger offset down to the smaller one so items come out oldest first;
            // yields nothing when oldestOffset is below newestOffset.
            for (int offset = oldestOffset; offset >= newestOffset; offset--)
            {
                yield return GetFromEnd(offset);
            }
        }

        public bool TryPop(out T item)
        {

            return (item = buffer[head]) != null;
        }

        public void Reset()
        {
            head = 0;
            count = 0;

        }
    }
}
