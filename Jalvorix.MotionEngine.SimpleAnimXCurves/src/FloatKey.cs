/*
 * A mutable keyframe holding a time, a float value and in and out tangents that default to linear,
 * compared by value across all four properties.
 */
using System;
using System.Globalization;
using System.Numerics;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
    /// <summary>
    /// A single keyframe of a float curve: a value at a specific time with its in and out tangents
    /// </summary>
    public class FloatKey : IEquatable<FloatKey>, ICloneable
    {
        public float Value { get; set; }
        public TimeStruct Time { get; set; }

        public Tangent TangentIn { get; set; } = new Tangent { Type = TangentType.Linear };

        public Tangent TangentOut { get; set; } = new Tangent { Type = TangentType.Linear };

        public FloatKey() { }

        public FloatKey(TimeStruct time, float value)
		{
			Value = value;
			Time = time;
		}

		public override string ToString()
		{
			// Formats the value with the invariant culture, so the decimal separator doesn't
			// follow the machine locale.
			return $"[{Time}, {Value.ToString(CultureInfo.InvariantCulture)}, {TangentIn}, {TangentOut}]";
		}

        /// <summary>
        /// Copies the four properties into a new key. The tangents are assigned, not cloned, so
        /// whether they are shared depends on the Tangent type.
        /// </summary>
        public object Clone()
        {
			return new FloatKey
			{
				Value = Value,
				Time = Time,
				TangentIn = TangentIn,
				TangentOut = TangentOut
			};
        }

        public bool Equals(FloatKey other)
        {
			if (other is null) return false;
			if (ReferenceEquals(this, other)) return true;

			return
				Value.Equals(other.Value) &&
				Time.Equals(other.Time) &&
                TangentIn.Equals(other.TangentIn) &&
                TangentOut.Equals(other.TangentOut);
        }
        public override bool Equals(object obj)
        {
			if (obj is null) return false;
			if (ReferenceEquals(this, obj)) return true;

			// Requires the exact same runtime type, so an instance of a derived class never equals
			// a plain FloatKey here.
			return obj.GetType() == GetType() && Equals((FloatKey) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(
				Value, 
				Time,
                TangentIn,
                TangentOut
            );
        }

        /// <summary>
        /// Builds a new key on every access, using Tangent.Zero instead of the linear tangents a
        /// default key gets.
        /// </summary>
        public static FloatKey Zero => new FloatKey 
		{ 
			Value = 0, 
			Time = TimeStruct.Zero, 
			TangentIn = Tangent.Zero,
			TangentOut = Tangent.Zero
		};
    }
}
