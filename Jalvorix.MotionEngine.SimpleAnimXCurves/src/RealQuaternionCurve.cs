/*
 * Stores rotation keys in a list and evaluates them by clamping outside the key span. An exact
 * time match returns that key, and any other time spherically interpolates between the two
 * neighbouring keys. The binary search needs the list sorted by time, while AddKey and the
 * constructors append in the order given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
    public sealed class RealQuaternionCurve : ICurve<Quaternion>, ICloneable
	{
		private readonly List<QuaternionKey> _keyframes = new List<QuaternionKey>();

        public RealQuaternionCurve(IEnumerable<QuaternionKey> keyframes)
		{
			this._keyframes.AddRange(keyframes);
		}

		public RealQuaternionCurve()
		{
			_keyframes = new List<QuaternionKey>();
		}

		public RealQuaternionCurve(int capacity)
		{
			_keyframes = new List<QuaternionKey>(capacity);
		}

		public void AddKey(TimeStruct time, Quaternion rotation)
		{
			var key = new QuaternionKey(time, rotation);
			_keyframes.Add(key);
		}

        public IEnumerable<QuaternionKey> Keys => _keyframes;

        public Quaternion Evaluate(TimeStruct time)
        {
			if (_keyframes.Count == 0)
			{
				return Quaternion.Identity;
			}

			TimeStruct startTime = _keyframes[0].Time;
			TimeStruct endTime = _keyframes[_keyframes.Count - 1].Time;

			if (time <= startTime)
			{
				return _keyframes[0].Value;
			}

			if (time >= endTime)
			{
				return _keyframes[_keyframes.Count - 1].Value;
			}

			var tempKey = new QuaternionKey(time, Quaternion.Identity);
			// Matches on time only, through the comparer; the temporary key's identity rotation is
			// ignored.
			int index = _keyframes.BinarySearch(tempKey, QuaternionKeyComparer.Instance);

			if (index >= 0)
			{
				return _keyframes[index].Value;
			}

			// The insertion point is the first key later than time. The clamps above keep it
			// between 1 and Count - 1, so index - 1 is valid.
			index = ~index; // Bitwise complement to get the insertion point
			var key0 = _keyframes[index];
			var key1 = _keyframes[index - 1];

			// This is the fraction of the way between the keys: keys at 0 s and 2 s with time 0.5
			// s give 0.25.
			float interpolationFactor = (time - key1.Time).GetSeconds<float>() / (key0.Time - key1.Time).GetSeconds<float>();

			return Quaternion.Slerp(key1.Value, key0.Value, interpolationFactor);
        }

        public bool IsEmpty => _keyframes.Count == 0;

        public TimeStruct GetStartTime()
        {
			if (_keyframes.Count == 0)
			{
				return TimeStruct.Zero;
			}

			return _keyframes[0].Time;
        }

        public TimeStruct GetEndTime()
        {
			if (_keyframes.Count == 0)
			{
				return TimeStruct.Zero;
			}

			return _keyframes[_keyframes.Count - 1].Time;
        }

        /// <summary>
        /// The new list holds the same key instances.
        /// </summary>
        public object Clone()
        {
			var curve = new RealQuaternionCurve(_keyframes.Count);
			curve._keyframes.AddRange(_keyframes);
			return curve;
        }
    }
}
