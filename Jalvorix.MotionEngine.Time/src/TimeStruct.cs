/*
 * Represents a time as a signed count of TimeSpan ticks, 10,000,000 per second. Seconds become
 * ticks by multiplying and truncating toward zero. All arithmetic, equality, hashing and ordering
 * work on the tick count alone. The timecode formatter splits the ticks into hours, minutes,
 * seconds and a frame number at a given rate, using 100 fps when none is given.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Jalvorix.MotionEngine.Time
{
    [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
    [SuppressMessage("ReSharper", "ConvertToAutoPropertyWhenPossible")]
    public readonly partial struct TimeStruct : IEquatable<TimeStruct>, IComparable<TimeStruct>
    {
        public static readonly TimeStruct Zero = new TimeStruct(0L);
        public static readonly TimeStruct MaxValue = new TimeStruct(long.MaxValue);
        public static readonly TimeStruct MinValue = new TimeStruct(long.MinValue);
        public static readonly TimeStruct OneMillisecond = new TimeStruct(TimeSpan.TicksPerMillisecond);

        /// <summary>
        /// ToTimeCodeString uses this rate when no rate is passed.
        /// </summary>
        private static readonly TimeFrameRate s_defaultRate = new TimeFrameRate(100);

        public long Ticks { get; }

        public TimeStruct(long ticks)
        {
            Ticks = ticks;
        }

        public TimeStruct(double seconds)
        {
            // The product is cast to long, which drops the fraction: 1.23456789 s is 12,345,678.9
            // ticks and stores 12,345,678.
            var secondsAsTicks = (seconds * TimeSpan.TicksPerSecond);
            Ticks = long.CreateChecked((long)secondsAsTicks);
        }

        public static TimeStruct FromSeconds(float seconds)
        {
            // The float is widened first, so its binary error carries through: 0.1f is about
            // 0.1000000015 s and truncates to 1,000,000 ticks.
            return new TimeStruct((double)seconds);
        }

        public static TimeStruct FromSeconds(double seconds)
        {
            return new TimeStruct(seconds);
        }

        public static TimeStruct FromTicks(long ticks)
        {
            return new TimeStruct(ticks);
        }

        public static TimeStruct operator +(TimeStruct a, TimeStruct b)
        {
            return FromTicks(a.Ticks + b.Ticks);
        }
        
        public static TimeStruct operator +(TimeStruct a, double b)
        {
            // The seconds are converted to ticks, truncating, before adding, so t + 0.5 adds
            // 5,000,000 ticks.
            return FromTicks(a.Ticks + (long)(b * TimeSpan.TicksPerSecond));
        }
        
        public static TimeStruct operator +(TimeStruct a, float b)
        {
            return FromTicks(a.Ticks + (long)(b * TimeSpan.TicksPerSecond));
        }
        
        public static TimeStruct operator -(TimeStruct a, TimeStruct b)
        {
            return FromTicks(a.Ticks - b.Ticks);
        }
        
        public static TimeStruct operator -(TimeStruct a, double b)
        {
            return FromTicks(a.Ticks - (long)(b * TimeSpan.TicksPerSecond));
        }
        
        public static TimeStruct operator -(TimeStruct a, float b)
        {
            return FromTicks(a.Ticks - (long)(b * TimeSpan.TicksPerSecond));
        }
        
        public static TimeStruct operator *(TimeStruct a, double b)
        {
            // Scales the tick count and truncates: 3 ticks times 0.5 gives 1 tick.
            return FromTicks((long)(a.Ticks * b));
        }

        public static TimeStruct operator *(TimeStruct a, float b)
        {
            return FromTicks((long)(a.Ticks * b));
        }

        public static TimeStruct operator *(TimeStruct a, long b)
        {
            return FromTicks(a.Ticks * b);
        }

        public override bool Equals(object obj)
        {
            // Only a boxed TimeStruct can be equal; any other type gives false.
            return obj is TimeStruct TimeFrameStruct && Equals(TimeFrameStruct);
        }

        public bool Equals(TimeStruct other)
        {
            return Ticks == other.Ticks;
        }

        public override int GetHashCode()
        {
            return Ticks.GetHashCode();
        }

        public static bool operator ==(TimeStruct a, TimeStruct b)
        {
            return a.Ticks == b.Ticks;
        }

        public static bool operator !=(TimeStruct a, TimeStruct b)
        {
            return !(a == b);
        }

        public int CompareTo(TimeStruct other)
        {
            return Ticks.CompareTo(other.Ticks);
        }

        public static bool operator <(TimeStruct a, TimeStruct b)
        {
            return a.Ticks < b.Ticks;
        }

        public static bool operator <=(TimeStruct a, TimeStruct b)
        {
            return a.Ticks <= b.Ticks;
        }

        public static bool operator >(TimeStruct a, TimeStruct b)
        {
            return a.Ticks > b.Ticks;
        }

        public static bool operator >=(TimeStruct a, TimeStruct b)
        {
            return a.Ticks >= b.Ticks;
        }

        public override string ToString()
        {
            // The invariant culture keeps the decimal separator a period whatever the current
            // culture.
            return GetSeconds<float>().ToString("0.00", CultureInfo.InvariantCulture);
        }

        public string ToTimeCodeString(TimeFrameRate customRate = null)
        {
            var span = TimeSpan.FromTicks(Ticks);
            var frame = GetFramePrecise<float>(customRate);

            // Frames are counted within the current second, so fractional rates such as 29.97 stay in step with the seconds field.
            var frameRate = (double)(customRate?.Rate ?? s_defaultRate.Rate);
            
            // Hours come from the truncated total, so they do not wrap at 24; minutes and seconds
            // are the span's own components.
            var h = (int)span.TotalHours;
            var m = span.Minutes;
            var s = span.Seconds;
            // The frame is the tick remainder within the second, scaled by the rate and truncated.
            // At 1.5 s and the default 100 fps, 5,000,000 × 100 / 10,000,000 = 50, giving
            // "00:00:01:50"; at 29.97 fps the same remainder gives 14.985, shown as 14.
            var f = (int)(span.Ticks % TimeSpan.TicksPerSecond * frameRate / TimeSpan.TicksPerSecond);

            // D2 only pads to at least two digits, so frame numbers of 100 or more, which occur at
            // 120 and 200 fps, print with three.
            return $"{h:D2}:{m:D2}:{s:D2}:{f:D2}";
        }
    }
}
