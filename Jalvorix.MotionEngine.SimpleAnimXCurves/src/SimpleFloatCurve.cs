using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.AnimX.abstractions;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;
using System.Collections.Generic;
using System;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
    /// <summary>
    /// Simple implementation of a float curve which uses a simple list and simplified interpolation options
    /// </summary>
    public class SimpleFloatCurve : IAnimXCurve, ICurve<float>, ICloneable
    {
        /// <summary>
        /// A public mutable list. Keys must stay sorted by time for the binary search and for
        /// StartTime and EndTime.
        /// </summary>
        public List<FloatKey> Keys = new List<FloatKey>();

        public bool IsEmpty => KeyCount == 0;

        public TimeStruct GetStartTime()
        {
            if (!IsEmpty)
                return Keys[0].Time;
            else
                return TimeStruct.Zero;
        }

        public TimeStruct GetEndTime()
        {
            if (!IsEmpty)
                return Keys[^1].Time;
            else
                return TimeStruct.Zero;
        }

        public int KeyCount => Keys.Count;
        /// <summary>
        /// Throws on an empty curve, unlike GetStartTime, which returns zero.
        /// </summary>
        public TimeStruct StartTime => Keys[0].Time;
        public TimeStruct EndTime => Keys[^1].Time;

        public InfinityType PreInfinityType { get; set; }

        public InfinityType PostInfinityType { get; set; }

        public bool IsWeighted => true;

        public float GetKeyValueAt(int index) => Keys[index].Value;

        public TimeStruct GetKeyTimeAt(int index) => Keys[index].Time;

        public void GetKeyTangentsAt(int index, out Tangent tanIn, out Tangent tanOut)
        {
            var key = Keys[index];
            tanIn = key.TangentIn;
            tanOut = key.TangentOut;
        }

        public void SetKeyTangentsAt(int index, Tangent tanIn, Tangent tanOut)
        {
            Keys[index].TangentIn = tanIn;
            Keys[index].TangentOut = tanOut;
        }

        /// <summary>
        /// <para> Performs a binary search for the specified time </para>
        /// <para> If an equal key is found, the index of that key is returned.
        /// Otherwise, the index of the next key *after* the specified time is returned. </para>
        /// <para> Times before the first or after the last key give the first or last index; an empty curve gives -1. </para>
        /// </summary>
        public int FindClosestRightSideKey(TimeStruct time)
        {
            if (IsEmpty)
                return -1;

            if (time <= StartTime)
                return 0;
            // After these clamps, time lies strictly between the first and last key, so the search
            // always returns inside the loop.
            if (time >= EndTime)
                return KeyCount - 1;

            int lowest = 0;
            int highest = KeyCount - 1;

            while (highest >= lowest)
            {
                var middle = (lowest + highest) / 2;
                var middleTime = Keys[middle].Time;

                if (middleTime < time)
                {
                    lowest = middle + 1;
                }
                else if (middleTime > time)
                {
                    highest = middle - 1;
                }
                else
                {
                    return middle;
                }

                // When middle is below time and the next key is above it, that next key is
                // returned at once instead of narrowing further. For keys at 0, 1, 2 and time 1.5,
                // middle 1 returns 2.
                if (middleTime <= time)
                {
                    // Early break if within right segment
                    if (middle + 1 < KeyCount && Keys[middle + 1].Time > time)
                    {
                        return middle + 1;
                    }
                }
            }

            return -1;
        }

        public bool GetLinearInterpolationAt(int prev) => false;

        /// <summary>
        /// Appends without sorting; callers must add keys in ascending time.
        /// </summary>
        public void AddKey(TimeStruct time, float value, Tangent tangentIn = default, Tangent tangentOut = default)
        {
            Keys.Add(new FloatKey
            {
                Value = value,
                Time = time,
                TangentIn = tangentIn,
                TangentOut = tangentOut
            });
        }
        public float Evaluate(TimeStruct evalTime)
        {
            // An empty curve evaluates to 0 instead of reaching the evaluator.
            if(KeyCount <= 0)
                return 0;

            return FloatCurveEvaluator.Evaluate(this, evalTime);
        }

        /// <summary>
        /// A deep copy: each key is cloned, so editing the clone's keys leaves this curve
        /// unchanged.
        /// </summary>
        public object Clone()
        {
            return new SimpleFloatCurve
            {
                PreInfinityType = PreInfinityType,
                PostInfinityType = PostInfinityType,
                Keys = Keys.ConvertAll(key => (FloatKey)key.Clone()),
            };
        }
    }
}
