/*
 * An immutable pairing of a time and a rotation, with value equality on both fields, used as a
 * keyframe by the quaternion curve.
 */
using System;
using System.Numerics;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
	public sealed class QuaternionKey : ICloneable, IEquatable<QuaternionKey>
	{
		public TimeStruct Time { get; init; }
		public Quaternion Value { get; init; }

		public QuaternionKey(TimeStruct time, Quaternion value)
		{
			Time = time;
			Value = value;
		}

		public static QuaternionKey Default()
		{
			// Identity rotation at time zero.
			return new QuaternionKey(TimeStruct.Zero, Quaternion.Identity);
		}

		public bool Equals(QuaternionKey other)
		{
			if (ReferenceEquals(this, other)) return true;
			if (other is null) return false;

			// Quaternion equality compares components exactly, so q and -q, which describe the
			// same rotation, count as different keys.
			return Time.Equals(other.Time) && Value.Equals(other.Value);
		}

		public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is QuaternionKey key && Equals(key);
        public override int GetHashCode() => HashCode.Combine(Time, Value);
        public object Clone()
        {
			return new QuaternionKey(Time, Value);
        }
    }
}
