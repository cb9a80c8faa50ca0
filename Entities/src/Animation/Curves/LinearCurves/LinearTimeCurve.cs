using System.Collections.Generic;
using EntityTypes;
using Entities.Animation.Curves.TypedCurves;
using Entities.Animation.Keys;
using Entities.Animation.Keys.TimeKeys;
using Entities.Helper;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Curves.LinearCurves
{
    // Base for time curves whose keys are mirrored in a SortedList keyed by time, so lookups by
    // time are binary searches. Two keys at the same time cannot coexist, because SortedList.Add
    // throws on a duplicate key.
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [System.Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class LinearTimeCurve<KeyType, ValueType> : TypedTimeCurve<KeyType, ValueType>
        where KeyType : TypedTimeCurveKey<ValueType>
    {
        [IgnoreMember]
        private readonly ILogger _logger;
        
        [IgnoreMember]
        public override float duration => (float)(endTime - startTime);
        [IgnoreMember]
        public override Time startTime => keyCount > 0 ? sortedKeys.Keys[0] : Time.zero;
        [IgnoreMember]
        public override Time endTime => keyCount > 0 ? sortedKeys.Keys[sortedKeys.Count - 1] : Time.zero;

        [IgnoreMember]
        public KeyType firstKey => keyCount > 0 ? sortedKeys.Values[0] : default;

        [IgnoreMember]
        public KeyType lastKey => keyCount > 0 ? sortedKeys.Values[keyCount - 1] : default;

        /// <summary>
        /// Derived index over keys, rebuilt from the serialized list on Deserialize. Every add,
        /// remove and move must update both collections, or index-based lookups go out of step with
        /// the list.
        /// </summary>
        [IgnoreMember]
        protected readonly SortedList<Time, KeyType> sortedKeys = new SortedList<Time, KeyType>();

        public LinearTimeCurve() : base()
        {
            _logger = Logger.GetLogger<LinearTimeCurve<KeyType, ValueType>>();
        }
        
        public override void Deserialize()
        {
            base.Deserialize();
            // Clearing first makes Deserialize safe to call again on an already populated curve
            // without duplicate-key exceptions.
            sortedKeys.Clear();
            foreach (var key in keys)
            {
                sortedKeys.Add(key.time, key);
            }
        }

        /// <summary>
        /// Get key, that is closest in time to the given time.
        /// Maximum two checks happen, because the first key is mostly in time order,
        /// because this curve is using a sorted key structure
        /// If the first key is the correct key, the second check could run, but it will
        /// be not included in the result. So every time where we get a result, it will
        /// be the correct result. This is the best case for this search.
        /// The second check checks, if the last key in time order is the correct one.
        /// If not, it runs an intern algorithm to get the correct key. This is the worst
        /// case check and it should run in O(log2 n) in order of the count of the keys,
        /// because it uses binary sort on the sorted key array to find the right key.
        /// </summary>
        /// <param name="time">Target time</param>
        /// <param name="index">Index of returned key</param>
        /// <returns>
        /// The closest key or null, if there are no keys in
        /// the curve, yet
        /// </returns>
        public override TimeCurveKey FindClosestKey(Time time, out int index)
        {
            // With no keys, index is -1 and the result is null. Callers must check for this before
            // indexing.
            if (sortedKeys.Count == 0)
            {
                index = -1;
                return null;
            }
            else  if (sortedKeys.Count == 1)
            {
                index = 0;
            }
            else if (time >= sortedKeys.Keys[keyCount - 1])
            {
                index = keyCount - 1;
            }
            else if (time <= sortedKeys.Keys[0])
            {
                index = 0;
            }
            else
            {
                // The time is narrowed to float here, so very large times lose precision in the
                // search.
                index = sortedKeys.Keys.FindClosestIndexBinarySearch((float)time);
            }
            
            return sortedKeys.Values[index];
        }

        /// <summary>
        /// Get the first key of this curve or create it, if there
        /// are no keys, yet
        /// </summary>
        /// <returns>The first key or null</returns>
        public override TimeCurveKey GetOrCreateFirstKey()
        {
            if (keyCount == 0)
            {
                // On an empty curve this creates a key at time zero holding the default value, for
                // example 0 or false.
                return (TimeCurveKey)AddKey(Time.zero, default(ValueType));
            }
            else
            {
                return GetKeyAt(0);
            }
        }

        /// <summary>
        /// Get key at index <paramref name="index"/>
        /// </summary>
        /// <param name="index">Index</param>
        /// <returns>Key at index <paramref name="index"/></returns>
        public override TimeCurveKey GetKeyAt(int index)
        {
            return sortedKeys.Values[index];
        }
        
        /// <summary>
        /// Get key at index <paramref name="index"/> as type CurveKey
        /// </summary>
        /// <param name="index">Index</param>
        /// <returns>Key at index <paramref name="index"/></returns>
        public override CurveKey GetBaseKeyAt(int index)
        {
            return GetKeyAt(index);
        }

        /// <summary>
        /// Get the index of the given key
        /// </summary>
        /// <param name="key">Key witch index should be searched</param>
        /// <returns>Index of key or -1, if key not found or not part of this curve</returns>
        public override int GetKeyIndexFromKey(TimeCurveKey key)
        {
            // The Contains check scans the list linearly before IndexOfValue scans again, so this
            // is O(n) rather than a binary search.
            if (key is KeyType typedKey && keys.Contains(typedKey))
            {
                return sortedKeys.IndexOfValue(typedKey);
            }
            else
            {
                _logger.Error("Error: given key is not part of curve.");
                return -1;
            }
        }

        /// <summary>
        /// Get key, that is in time order after the given key
        /// </summary>
        /// <param name="currentKey">Key to start the process</param>
        /// <returns>Next key in time order or null, if key is last key of curve</returns>
        public override TimeCurveKey GetNextKey(CurveKeyWithTimeDimension<Time> currentKey)
        {
            if (currentKey is KeyType typedKey && keys.Contains(typedKey))
            {
                int index = sortedKeys.IndexOfValue(typedKey);
                // Returns null for the last key rather than wrapping round.
                return (index + 1 < sortedKeys.Count) ? (TimeCurveKey)sortedKeys.Values[index + 1] : default;
            }
            else
            {
                _logger.Error("Error: given key is not part of curve.");
                return null;
            }
        }

        /// <summary>
        /// Get key, that is in time order before the given key
        /// </summary>
        /// <param name="currentKey">Key to start the process</param>
        /// <returns>Previous key in time order or null, if key is first key of curve</returns>
        public override TimeCurveKey GetPreviousKey(CurveKeyWithTimeDimension<Time> currentKey)
        {
            if (currentKey is KeyType typedKey && keys.Contains(typedKey))
            {
                int index = sortedKeys.IndexOfValue(typedKey);
                return (index > 0) ? (TimeCurveKey)sortedKeys.Values[index - 1] : default;
            }
            else
            {
                _logger.Error("Error: given key is not part of curve.");
                return null;
            }
        }

        /// <summary>
        /// Move <paramref name="key"/> to new time <paramref name="newTime"/>
        /// </summary>
        /// <param name="key">Key to move</param>
        /// <param name="newTime">New time for key</param>
        public override void MoveKey(CurveKeyWithTimeDimension<Time> key, Time newTime)
        {
            if (key is KeyType typedKey && keys.Contains(typedKey))
            {
                int keyIndex = sortedKeys.IndexOfValue(typedKey);
            
                // Remove and add to update sorted viewIndices
                var oldTime = key.time;
                sortedKeys.RemoveAt(keyIndex);
                key.SetTime(newTime);
                if (sortedKeys.ContainsKey(key.time))
                {
                    _logger.Error("Error: another key already exists at the given time.");
                    key.SetTime(oldTime);
                    sortedKeys.Add(key.time, typedKey);
                    return;
                }
                sortedKeys.Add(key.time, typedKey);
                InvokeOnKeyMoved(key);
            }
            else
            {
                _logger.Error("Error: given key is not part of curve.");
            }
        }

        /// <summary>
        /// Calculate the curves value at time <paramref name="time"/>
        /// </summary>
        /// <param name="time">Target time</param>
        /// <returns>Value at time <paramref name="time"/></returns>
        protected override ValueType EvaluateInternal(Time time)
        {
            var t = BinarySearch(time, out var left, out var right);
            // 0 means the curve is empty and the value type's default is returned. 1 means the
            // time is clamped to a single edge key.
            if (t == 0)
            {
                return default;
            }
            else if (t == 1)
            {
                return left.value;
            }
            else
            {
                float timeDistance = (float)(right.time - left.time);
                // Guards against dividing by zero if two neighbouring keys have equal time.
                if (timeDistance == 0)
                {
                    return left.value;
                }
                
                // For example, keys at 2 and 6 with time 3 give amount (3-2)/4 = 0.25.
                float amount = (float)(time - left.time) / timeDistance;
                return KeyInterpolation(amount, left, right);
            }
        }

        /// <summary>
        /// Get subset of keys in given time range <paramref name="range"/>
        /// </summary>
        /// <param name="range">Time range</param>
        /// <returns>Keys in time range <paramref name="range"/></returns>
        public KeyType[] GetKeysByRange(TimeRange range)
        {
            // Fewer than two keys always yields null, not a one-element array.
            if (sortedKeys.Count <= 1)
            {
                    return null;
            }

            FindClosestKey(range.start, out int indexStart);
            FindClosestKey(range.end, out int indexEnd);

            // Ranges that snap to a single key, or where end precedes start, also return null.
            // Results are inclusive of both snapped end keys.
            if (indexStart < 0 || indexEnd < 0 || indexEnd - indexStart <= 0)
            {
                return null;
            }
            else
            {
                var array = new KeyType[indexEnd - indexStart + 1];
                for (int i = indexStart; i <= indexEnd; i++)
                {
                    array[i - indexStart] = sortedKeys.Values[i];
                }

                return array;
            }
        }
        
        /// <summary>
        /// Binary search for the left and right key by time <paramref name="time"/>
        /// </summary>
        /// <param name="time">Target time</param>
        /// <param name="left">Left key</param>
        /// <param name="right">Right key</param>
        /// <returns>
        /// Number of keys found. 0 if empty, 1 if edge key,
        /// 2 if left and right key
        /// </returns>
        public int BinarySearch(Time time, out KeyType left, out KeyType right)
        {
            left = default;
            right = default;
            
            if (sortedKeys.Count == 0)
            {
                return 0;
            }
            else if (sortedKeys.Count == 1)
            {
                left = sortedKeys.Values[0];
                return 1;
            }
            else if (time >= sortedKeys.Keys[sortedKeys.Count - 1])
            {
                left = sortedKeys.Values[sortedKeys.Count - 1];
                return 1;
            }
            else if (time <= sortedKeys.Keys[0])
            {
                left = sortedKeys.Values[0];
                return 1;
            }
            else
            {
                // The result is used as the left neighbour and index+1 as the right one. That
                // relies on the time lying strictly between the first and last key times, which
                // the branches above ensure.
                int index = sortedKeys.Keys.FindClosestIndexBinarySearch((float) time);
            
                left = sortedKeys.Values[index];
                right = sortedKeys.Values[index + 1];
                return 2;
            }
        }
        
        /// <summary>
        /// Left, right and value interpolation. Calculates the
        /// value at the given point inbetween from | 0.0 |----| amount | -----| 1.0 | to
        /// </summary>
        /// <param name="amount">Interpolation point</param>
        /// <param name="from">Left key</param>
        /// <param name="to">Right key</param>
        /// <returns>Value</returns>
        protected abstract ValueType KeyInterpolation(float amount, KeyType from, KeyType to);

        protected override void OnAllKeysClearedInternal()
        {
            sortedKeys.Clear();
        }

        protected override void OnKeyAddedInternal(KeyType key)
        {
            sortedKeys.Add(key.time, key);
        }

        /// <summary>
        /// The index is emptied for a batch removal and rebuilt once at the end, instead of being
        /// updated per key.
        /// </summary>
        protected override void OnStartMultiKeyRemovedInternal()
        {
            sortedKeys.Clear();
        }

        protected override void OnKeyRemovedInternal(KeyType key)
        {
            // Removal is by time, so it relies on the key's time being unchanged since it was
            // added.
            sortedKeys.Remove(key.time);
        }

        /// <summary>
        /// Rebuilds the index from whatever remains in the list after the batch.
        /// </summary>
        protected override void OnEndMultiKeyRemovedInternal()
        {
            foreach (var key in keys)
            {
                sortedKeys.Add(key.time, key);
            }
        }
    }
}
