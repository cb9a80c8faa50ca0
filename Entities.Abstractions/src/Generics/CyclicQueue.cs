using System;
using System.Runtime.CompilerServices;
using EntityMathematics;
using EntityTypes;

namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// Fixed ring buffer of pooled elements; once full, each write overwrites the oldest item. The
    /// newest item sits at writeIndex, and the first write goes to slot 1, not 0.
    /// </summary>
    public class CyclicQueue<T> where T : ICopyable, new()
    {
        private const int DEFAULT_QUEUE_SIZE = 64;

        private int queueSize            = DEFAULT_QUEUE_SIZE;
        private int writeIndex           = 0;
        private int writeCounter         = 0;
        private T[] data                 = null;

        /// <summary>
        /// A queueSize of zero or less fails, through the array size or the modulo by zero.
        /// </summary>
        public CyclicQueue(int queueSize = DEFAULT_QUEUE_SIZE, bool supportsPool = true)
        {
            this.queueSize  = queueSize;
            writeIndex      = 0;
            writeCounter    = 0;
            data            = new T[queueSize];
            // Pass false only when AddCopy is never used, because AddCopy calls CopyFrom on the
            // stored slot.
            if ( supportsPool )
            {
                for ( int i = 0; i < queueSize; ++i )
                {
                    data[ i ] = new T();
                }
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsDataReady()
        {
            return writeCounter > 0;
        }
        /// <summary>
        /// Exchanges writeFrame with the one in queue to prevent copying.
        /// Exists for performance reasons - this is safe for when the user isn't storing, the one in queue, causing
        /// unexpected overwrites
        /// </summary>
        public void AddExchange(ref T writeFrame)
        {
            // Advancing the index before writing keeps writeIndex on the newest item, which
            // GetLast relies on.
            writeIndex      = ( writeIndex + 1 ) % queueSize;
            writeCounter    = Math.Min( queueSize, writeCounter + 1 );
            // replace the pending write frame with the one in the queue, swapping them out
            (writeFrame, data[ writeIndex ]) = (data[ writeIndex ], writeFrame);
        }

        public void Add( T writeFrame )
        {
            writeIndex = ( writeIndex + 1 ) % queueSize;
            writeCounter = Math.Min( queueSize, writeCounter + 1 );
            // Stores the reference itself, so later changes to the caller's object show in the
            // queue.
            data[ writeIndex ] = writeFrame;
        }

        public void AddCopy( T writeFrame )
        {
            writeIndex      = ( writeIndex + 1 ) % queueSize;
            writeCounter    = Math.Min( queueSize, writeCounter + 1 );
            // Copies into the slot's pooled instance, so the caller keeps its own object and no
            // allocation is made.
            data[ writeIndex ].CopyFrom( writeFrame );
        }

        public T GetLast()
        {
            return data[ writeIndex ];
        }

        public T GetFirst()
        {
            // Oldest = newest - count + 1; with size 64, writeIndex 2 and count 5 this gives -2,
            // wrapped to 62.
            var index = writeIndex - writeCounter + 1;
            if ( index < 0 )
                index += queueSize;

            return data[ index ];
        }

        public int GetCount() { return writeCounter; }
        /// <summary>
        /// Index 0 is the oldest item; the index is not checked against the count, so out-of-range
        /// values read stale or invalid slots.
        /// </summary>
        public T GetByIndex( int index )
        {
            index = writeIndex - writeCounter + index + 1;
            if ( index < 0 )
                index += queueSize;

            return data[ index ];
        }

        public T PopFirst()
        {
            // Removes from the front by shrinking the count only; the slot stays referenced and
            // can still be overwritten by AddExchange.
            var index = Mathf.Mod( writeIndex - writeCounter + 1, queueSize );
            // On an empty queue the count stays 0, but a stale slot is still returned.
            writeCounter = Math.Max( 0, writeCounter - 1 );
            return data[index];
        }
        
        /// <summary>
        /// Returns false if does not exist. 
        /// </summary>
        public bool TryPopFirst(out T frame)
        {
            if (writeCounter == 0)
            {
                frame = default;
                return false;
            }
            
            var index = Mathf.Mod(writeIndex - writeCounter + 1, queueSize);
            writeCounter = Math.Max(0, writeCounter - 1);
            frame = data[index];
            return true;
        }

        /// <summary>
        /// Resets the queue so the write index is zero, and the write counter is 0.
        /// This doesn't actually remove the data stored in the queue
        /// </summary>
        public void Clear()
        {
            // The elements stay in place, so pooled instances are reused by later AddCopy and
            // AddExchange calls.
            writeIndex = 0;
            writeCounter = 0;
        }
    }
}
