using System;
using MessagePack;

namespace EntityTypes.Color
{
    /// <summary>
    /// Struct to represent only the alpha value of a color.
    /// </summary>
    [MessagePackObject]
    public struct Alpha : IEquatable<Alpha>, IFormattable
    {
        /// <summary>
        /// Alpha value 0..1
        /// </summary>
        [Key("a")]
        public float a;
        
        /// <summary>
        /// Alpha float based on a float value.
        /// </summary>
        /// <param name="a">Value of Alpha 0..1</param>
        public Alpha(float a)
        {
            // Clamped to 0..1 here, but the public field can still be set outside this range
            // directly.
            this.a = EntityMathematics.Mathf.Clamp(a, 0f, 1f);
        }

        /// <summary>
        /// Alpha float based on a double value.
        /// </summary>
        /// <param name="a">Value of Alpha 0..1</param>
        public Alpha(double a)
        {
            // The double is narrowed to float before clamping.
            this.a = EntityMathematics.Mathf.Clamp((float)a, 0.0f, 1f);
        }
        
        /// <summary>
        /// Check for full equality in all channels
        /// </summary>
        public static bool operator ==(Alpha lhs, Alpha rhs)
        {
            // float.Equals is used, so NaN compares equal to NaN here.
            return lhs.a.Equals(rhs.a);
        }

        /// <summary>
        /// Check for full inequality in all channels
        /// </summary>
        public static bool operator !=(Alpha lhs, Alpha rhs)
        {
            return !(lhs.a == rhs.a);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (!(obj is Alpha))
            {
                return false;
            }
            return Equals((Alpha) obj);
        }

        public readonly bool Equals(Alpha other)
        {
            return a.Equals(other.a);
        }

        public override readonly int GetHashCode()
        {
            return a.GetHashCode();
        }
        
        public readonly string ToString(string format, IFormatProvider formatProvider)
        {
            // format and formatProvider are not applied; the output matches ToString().
            return string.Format("{{ Mathematics.Alpha-> A:{0} }}", a);
        }

        public override readonly string ToString()
        {
            // The float is formatted with the current culture, so the decimal separator can vary,
            // e.g. 0.5 or 0,5.
            return string.Format("{{ Mathematics.Alpha-> A:{0} }}", a);
        }
    }
}
