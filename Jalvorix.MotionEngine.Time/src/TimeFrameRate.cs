/*
 * Holds a frame rate together with the mode it was matched to. Equality, hashing and ordering use
 * only Rate, so a Custom instance at 24 equals a Cinema24 one. The comparison operators go through
 * Comparer<TimeFrameRate>.Default, which also accepts null operands.
 */
using System;
using System.Collections.Generic;
using Jalvorix.MotionEngine.Common;

namespace Jalvorix.MotionEngine.Time
{
    public sealed class TimeFrameRate : IEquatable<TimeFrameRate>, IComparable<TimeFrameRate>
    {
        public double Rate { get; }

        public TimeFrameRateMode Mode { get; }
        
        /// <summary>
        /// Rate comes from the mode's table entry. customRate is read only for Custom, where the
        /// default of -1 makes GetFrameRate throw.
        /// </summary>
        public TimeFrameRate(TimeFrameRateMode mode, double customRate = -1)
        {
            Mode = mode;
            Rate = mode.GetFrameRate(customRate);
        }
        
        /// <summary>
        /// The rate is first matched to the nearest standard mode within 0.02, and that mode's
        /// table value replaces it: 30.01 becomes Frames30 with Rate 30, while 27 stays Custom with
        /// Rate 27.
        /// </summary>
        public TimeFrameRate(double frameRate = 100) : this(TimeFrameRateModeExtensions.FindFrameRateMode(frameRate), frameRate)
        {
        }

        public bool Equals(TimeFrameRate other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return ReferenceEquals(this, other) || Rate.Equals(other.Rate);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || obj is TimeFrameRate timeFrameRate && Equals(timeFrameRate);
        }

        public override int GetHashCode()
        {
            return Rate.GetHashCode();
        }

        public static bool operator ==(TimeFrameRate a, TimeFrameRate b)
        {
            // The static object.Equals returns true for two nulls and false for one null, and
            // otherwise calls the override.
            return Equals(a, b);
        }

        public static bool operator !=(TimeFrameRate a, TimeFrameRate b)
        {
            return !Equals(a, b);
        }

        /// <summary>
        /// A null other sorts before this instance.
        /// </summary>
        public int CompareTo(TimeFrameRate other)
        {
            if (ReferenceEquals(this, other))
            {
                return 0;
            }

            if (ReferenceEquals(other, null))
            {
                return 1;
            }

            return Rate.CompareTo(other.Rate);
        }

        public static bool operator <(TimeFrameRate a, TimeFrameRate b)
        {
            return Comparer<TimeFrameRate>.Default.Compare(a, b) < 0;
        }

        public static bool operator <=(TimeFrameRate a, TimeFrameRate b)
        {
            return Comparer<TimeFrameRate>.Default.Compare(a, b) <= 0;
        }

        public static bool operator >(TimeFrameRate a, TimeFrameRate b)
        {
            return Comparer<TimeFrameRate>.Default.Compare(a, b) > 0;
        }

        public static bool operator >=(TimeFrameRate a, TimeFrameRate b)
        {
            return Comparer<TimeFrameRate>.Default.Compare(a, b) >= 0;
        }

        public override string ToString()
        {
            // Only Custom puts Rate into its label; other modes label themselves.
            return Mode.ToLabel(Rate);
        }
    }
}
