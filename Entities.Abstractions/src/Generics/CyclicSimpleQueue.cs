/*
 * Holds items in a fixed-size ring buffer whose capacity can optionally grow in steps of 64 up to
 * 256 slots. Add advances the write slot first and then stores the item, so the newest item is at
 * _writeIndex and the oldest is _writeCounter - 1 slots behind it. When the buffer is full and
 * cannot grow, each Add overwrites the oldest item. PopFirst and Clear only move the counter and
 * index and leave the array slots filled.
 */
using System;

namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// Same as CyclicQueue except that it doesn't pool data
    /// </summary>
    public class CyclicSimpleQueue<T>
    {
        private const int DEFAULT_START_SIZE    = 64;
        private const int DEFAULT_MAX_SIZE      = 256;

        /// <summary>
        /// Fixed at construction; when false, the queue keeps the size it was built with.
        /// </summary>
        private readonly bool   _isDynamicRange;
        private int             _queueSize      = DEFAULT_START_SIZE;
        private int             _writeIndex     = 0;
        private int             _writeCounter   = 0;
        private T[]             _data           = null;

        public CyclicSimpleQueue(int queueSize = DEFAULT_START_SIZE, bool isDynamicRange = false)
        {
            this._queueSize      = queueSize;
            _isDynamicRange     = isDynamicRange;
            _writeIndex          = 0;
            _writeCounter        = 0;
            _data                = new T[queueSize];
        }
        public bool IsDataReady()
        {
            return _writeCounter > 0;
        }
        public void Add( T writeFrame )
        {
            TryExtendDataLength();
            
            // The index moves before the store, so on an empty queue the first item goes to slot
            // 1, not slot 0.
            _writeIndex      = ( _writeIndex + 1 ) % _queueSize;
            _writeCounter    = Math.Min( _queueSize, _writeCounter + 1 );
            _data[ _writeIndex ] = writeFrame;
        }

        private void TryExtendDataLength()
        {
            // Growth happens one Add before the buffer would wrap, so with 64 slots and 63 items
            // the queue grows to 128 instead of overwriting.
            if (_isDynamicRange && _writeCounter + 1 >= _queueSize && _queueSize < DEFAULT_MAX_SIZE)
            {
                var newSize = Math.Min(_queueSize + DEFAULT_START_SIZE, DEFAULT_MAX_SIZE);
                
                var newQueueData = new T[newSize];

                // Copies items oldest first into slots 0 to count - 1, which undoes the
                // wrap-around of the old array.
                for (int i = 0; i < _writeCounter; i++)
                {
                    newQueueData[i] = GetByIndex(i);
                }
                
                _data           = newQueueData;
                _queueSize      = newSize;
                // Puts the index on the newest copied item; for 63 items it is 62, so the Add that
                // triggered growth writes slot 63.
                _writeIndex     = _writeCounter - 1;
            }
        }

        public T GetLast()
        {
            return _data[ _writeIndex ];
        }

        public T GetFirst()
        {
            // Steps back count - 1 slots from the newest item, wrapping once; with 8 slots, index
            // 2 and 5 items this gives -2 + 8 = 6.
            var index = _writeIndex - _writeCounter + 1;
            if ( index < 0 )
                index += _queueSize;

            return _data[ index ];
        }
        public int GetCount() { return _writeCounter; }
        public T GetByIndex( int index )
        {
            // Index 0 is the oldest item; the result wraps only once and is not checked against
            // the count.
            index = _writeIndex - _writeCounter + index + 1;
            if ( index < 0 )
                index += _queueSize;

            return _data[ index ];
        }
        /// <summary>
        /// Reads the oldest slot before lowering the count; on an empty queue it still returns
        /// whatever is stored in the slot after _writeIndex.
        /// </summary>
        public T PopFirst()
        {
            var index = _writeIndex - _writeCounter + 1;
            if ( index < 0 )
                index += _queueSize;

            _writeCounter = Math.Max( 0, _writeCounter - 1 );
            return _data[index];
        }
        /// <summary>
        /// Resets the queue so the write index is zero, and the write counter is 0.
        /// This doesn't actually remove the data stored in the queue
        /// </summary>
        public void Clear()
        {
            // Older items stay in the array and are overwritten by later Adds.
            _writeIndex = 0;
            _writeCounter = 0;
        }
    }
}
