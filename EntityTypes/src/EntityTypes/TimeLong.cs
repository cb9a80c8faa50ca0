/*
 * A fixed-point time value that counts picoseconds in a signed 64-bit field, which MessagePack
 * serializes as that single key. Seconds, milliseconds and frames convert in and out through
 * doubles, and seconds are rounded to the nearest tick on the way in. Frame conversions without an
 * explicit rate use one static default rate shared by every TimeLong. Arithmetic and comparisons
 * work on ticks when both sides are TimeLong and on seconds when one side is a double. The range
 * is about ±9.22e6 seconds, roughly 106 days.
 */
#pragma warning disable MA0048

using System.Runtime.CompilerServices;
using MessagePack;
using System;

namespace EntityTypes
{
    [MessagePackObject()]
    public struct TimeLong : ITime
    {
#pragma warning restore MA0048

        #region CONSTANTS

        /// <summary>
        /// One tick is 1e-12 s, so 1 s is 1e12 ticks and 1 ms is 1e9 ticks, which the constants
        /// below agree with.
        /// </summary>
        internal const double TICK_DURATION = 1.0 * 1e-12;
        internal const double MILLISECOND_TICK_DURATION = 1.0 * 1e-9;

        internal const long MILLISECONDS_TICKS = 10_00_000_000L;
        internal const long SECOND_TICKS = 1000_000_000_000L;

        #endregion CONSTANTS


        #region STATIC PROPERTIES

        /// <summary>
        /// Shared mutable state: SetDefaultFrameRateMode changes the rate that every later call
        /// without an explicit rate uses.
        /// </summary>
        private static TimeFrameRate defaultRate = new();
        public static readonly TimeLong zero = new(0L);
        public static readonly TimeLong maxTime = new(long.MaxValue);

        #endregion STATIC PROPERTIES


        #region STATIC METHODS

        public static void SetDefaultFrameRateMode(TimeFrameRateMode customMode, double customRate = 100.0)
        {
            defaultRate.SetFromPreset(customMode, customRate);
        }

        public static TimeFrameRateMode GetDefaultFrameRateMode()
        {
            return defaultRate.mode;
        }

        public static double GetDefaultFrameRate()
        {
            return defaultRate.rate;
        }

        public static double GetDefaultInvFrameRate()
        {
            return defaultRate.invRate;
        }

        #endregion STATIC METHODS


        #region FIELDS

        [Key(0)]
        public long ticks;

        #endregion FIELDS


        #region PROPERTY METHODS

        public void SetTicks(long ticks)
        {
            this.ticks = ticks;
        }

        #endregion PROPERTY METHODS


        #region CONSTRUCTORS

        /// <summary>
        /// MessagePack builds values through this constructor, passing the ticks read from key 0.
        /// </summary>
        [SerializationConstructor]
        public TimeLong(long ticks)
        {
            this.ticks = ticks;
        }

        public TimeLong(TimeLong time)
        {
            ticks = time.GetTicks();
        }

        public TimeLong(double seconds)
        {
            // A struct constructor must assign every field before it may call an instance method,
            // so ticks is set to 0 first; the two frame constructors below do the same.
            ticks = 0;
            SetSecondsDouble(seconds);
        }

        public TimeLong(int frames, double fps)
        {
            ticks = 0;
            SetFrame(frames, fps);
        }

        public TimeLong(int frames, TimeFrameRate frameRate)
        {
            ticks = 0;
            SetFrame(frames, frameRate.rate);
        }

        #endregion CONSTRUCTORS


        #region OPERATORS

        public readonly bool IsZero() => ticks == 0L;

        public override readonly string ToString() => string.Format("{0:F2}", GetSecondsDouble());

        public static TimeLong operator +(TimeLong a, TimeLong b) => new (a.ticks + b.ticks);

        /// <summary>
        /// The double is taken as seconds and rounded to ticks before the addition.
        /// </summary>
        public static TimeLong operator +(TimeLong a, double b) => a + new TimeLong(b);

        public static TimeLong operator +(TimeLong a, long b) => new (a.ticks + b);

        public static TimeLong operator -(TimeLong a, TimeLong b) => new (a.ticks - b.ticks);

        public static TimeLong operator -(TimeLong a, double b) => a - new TimeLong(b);

        public static TimeLong operator -(TimeLong a, long b) => new (a.ticks - b);

        /// <summary>
        /// Converts to seconds as a double and rounds back to ticks, so large values lose tick
        /// precision. The int overload below multiplies ticks exactly, with no range check.
        /// </summary>
        public static TimeLong operator *(TimeLong a, double b) => new (a.GetSecondsDouble() * b);

        public static TimeLong operator *(TimeLong a, int b) => new (a.ticks * b);

        public static bool operator <(TimeLong a, TimeLong b) => a.ticks < b.ticks;

        public static bool operator <=(TimeLong a, TimeLong b) => a.ticks <= b.ticks;

        public static bool operator >(TimeLong a, TimeLong b) => a.ticks > b.ticks;

        public static bool operator >=(TimeLong a, TimeLong b) => a.ticks >= b.ticks;

        public static bool operator ==(TimeLong a, TimeLong b) => a.ticks == b.ticks;

        public static bool operator !=(TimeLong a, TimeLong b) => a.ticks != b.ticks;

        /// <summary>
        /// These convert the ticks to seconds and compare doubles, rather than rounding the double
        /// to ticks.
        /// </summary>
        public static bool operator >(TimeLong a, double b) => a.GetSecondsDouble() > b;
        
        public static bool operator <(TimeLong a, double b) => a.GetSecondsDouble() < b;

        public static bool operator >=(TimeLong a, double b) => a.GetSecondsDouble() >= b;
        
        public static bool operator <=(TimeLong a, double b) => a.GetSecondsDouble() <= b;

        public static bool operator ==(TimeLong a, double b) => a.GetSecondsDouble() == b;

        public static bool operator !=(TimeLong a, double b) => a.GetSecondsDouble() != b;

        #endregion OPERATORS


        #region CONVERSIONS

        public static TimeLong Seconds(float seconds) => new (seconds);

        public static TimeLong Seconds(double seconds) => new (seconds);

        public static TimeLong Ticks(long ticks) => new (ticks);

        #endregion CONVERSIONS


        #region UTIL

        /// <summary>
        /// ValueType.Equals compares the ticks field, so values with equal ticks are equal, as with
        /// ==.
        /// </summary>
        public override readonly bool Equals(object obj) => base.Equals(obj);

        public override readonly int GetHashCode() => ticks.GetHashCode();


        public static TimeLong Max(TimeLong t1, TimeLong t2)
        {
            if (t1.ticks < t2.ticks)
            {
                return t2;
            }
            return t1;
        }

        public static TimeLong Min(TimeLong t1, TimeLong t2)
        {
            if (t1.ticks < t2.ticks)
            {
                return t1;
            }
            return t2;
        }

        public static TimeLong Max(TimeLong t1, long t2)
        {
            return new TimeLong((t1.ticks >= t2) ? t1.ticks : t2);
        }

        public static TimeLong Min(TimeLong t1, long t2)
        {
            return new TimeLong((t1.ticks < t2) ? t1.ticks : t2);
        }

        public readonly int GetFrame(double fps)
        {
            // Math.Round defaults to rounding midpoints to even, so 2.5 frames gives 2 and 3.5
            // gives 4.
            return (int)Math.Round(GetSecondsDouble() * fps);
        }

        public void SetFrame(int frame, TimeFrameRate rate)
        {
            SetSecondsDouble(frame * rate.invRate);
        }

        public void SetSecondsDouble(double seconds)
        {
            // Adding 0.5 before the truncating cast rounds positive values to the nearest tick, so
            // 1.5e-12 s becomes 2 ticks. Anything beyond about ±9.22e6 s, including infinity,
            // fails the check and throws.
            var s = seconds * SECOND_TICKS + 0.5;
            if (s > long.MaxValue || s < long.MinValue)
            {
                throw new ArgumentOutOfRangeException($"Time {seconds} is over the discrete range.");
            }
            SetTicks((long)s);
        }

        public readonly float GetSeconds() => (float)(ticks * TICK_DURATION);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly double GetSecondsDouble() => ticks * TICK_DURATION;

        public void SetSeconds(float seconds)
        {
            SetSecondsDouble(seconds);
        }

        public void SetMilliseconds(long milliseconds)
        {
            // Exact integer scaling at 1e9 ticks per millisecond, with no range check.
            ticks = MILLISECONDS_TICKS * milliseconds;
        }

        public readonly double GetMillisecondsDouble()
        {
            return ticks * MILLISECOND_TICK_DURATION;
        }

        public readonly int GetMilliseconds()
        {
            // Midpoints go to even: 1,500,000,000 ticks is 1.5 ms and gives 2.
            return (int)Math.Round(ticks * MILLISECOND_TICK_DURATION);
        }

        public readonly int GetFrame()
        {
            return GetFrame(defaultRate.rate);
        }

        public readonly int GetFrame(TimeFrameRate customRate)
        {
            return GetFrame(customRate.rate);
        }

        public readonly float GetFramePrecise()
        {
            return (float)(GetSecondsDouble() * defaultRate.rate);
        }

        /// <summary>
        /// A null rate falls back to the shared default. A call with no argument resolves to the
        /// parameterless overload above instead.
        /// </summary>
        public readonly float GetFramePrecise(TimeFrameRate customRate = null)
        {
            return (float)(GetSecondsDouble() * (customRate?.rate ?? defaultRate.rate));
        }

        public void SetFrame(int frames)
        {
            SetSecondsDouble(frames * GetDefaultInvFrameRate());
        }

        public void SetFrame(int frames, double fps)
        {
            // A nonzero frame count with fps 0 gives infinity, which SetSecondsDouble rejects with
            // ArgumentOutOfRangeException.
            SetSecondsDouble(frames / fps);
        }

        public void SetFramePrecise(float frames)
        {
            SetSecondsDouble(frames * GetDefaultInvFrameRate());
        }

        public readonly long GetTicks() => ticks;

        /// <summary>
        /// Formats hh:mm:ss:ff using the rate rounded to whole frames, so 29.97 fps is split as 30
        /// per second, as non-drop-frame time code is.
        /// </summary>
        public readonly string ToTimeCodeString(TimeFrameRate customRate)
        {
            var totalFrames = GetFrame(customRate);
            var framesPrecise = GetFramePrecise(customRate);
            // A rate below 0.5 rounds to 0 and the divisions below throw.
            int intFps = (int)Math.Round(customRate.rate);
            
            // For example, 90,125 frames at 25 fps give hour 1, minute 0, second 5, frame 0,
            // formatted as "01:00:05:00"; hours do not wrap at 24.
            var hour = (totalFrames / (60 * 60 * intFps));
            var minute = (totalFrames / ( 60 * intFps)) % 60;
            var second = (totalFrames / intFps) % 60;
            // The frame field uses the same rounded frame count as the other fields, so they
            // stay consistent near a frame boundary.
            var frame = (totalFrames % intFps);

            return string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", hour, minute, second, frame);
        }

        #endregion UTIL
    }
}
