/*
 * Wraps a time in seconds as a single float, which MessagePack serializes as that one value. It
 * adds conversions to and from frame counts, milliseconds, ticks and timecode text. Every frame
 * conversion that takes no explicit rate goes through one static TimeFrameRate shared by all Time
 * values. That rate starts at 100 fps and changes only through SetDefaultFrameRateMode. Comparison
 * and equality act on the raw float with no tolerance; IsZero is the only tolerant check.
 */
using System;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EntityTypes {
    [MessagePackObject]
    public struct Time : ITime, IComparable<float>, IComparable<Time>, IFloatSearchable {
        [Key(0)] private float value;
        /// <summary>
        /// Mutable shared state. SetDefaultFrameRateMode updates this object in place, which
        /// changes the result of Time(int), the explicit int cast, GetFrame without a rate,
        /// SetFrame(int) and ToString().
        /// </summary>
        private static TimeFrameRate defaultRate = new TimeFrameRate();
        [IgnoreMember] public static Time zero => _zero;
        [IgnoreMember] private static Time _zero = new Time(0f);
        [IgnoreMember] public static Time maxValue => new Time(float.MaxValue);

        public static void SetDefaultFrameRateMode(TimeFrameRateMode customMode, double customRate = 100.0) {
            defaultRate.SetFromPreset(customMode, customRate);
        }
        public static TimeFrameRateMode GetDefaultFrameRateMode() => defaultRate.mode;
        public static double GetDefaultFrameRate() => defaultRate.rate;
        public static double GetDefaultInvFrameRate() => defaultRate.invRate;

        [SerializationConstructor]
        public Time(float seconds) {
            value = seconds;
        }
        /// <summary>
        /// new Time(5) picks this overload rather than the one with an optional parameter. At the
        /// default 100 fps, 5 frames becomes 0.05 seconds.
        /// </summary>
        public Time(int frames) {
            value = (float)(frames * GetDefaultInvFrameRate());
        }
        /// <summary>
        /// A null customRate falls back to the shared default rate, giving the same result as
        /// Time(int).
        /// </summary>
        public Time(int frames, TimeFrameRate customRate = null) {
            value = (float)(frames * (customRate?.invRate ?? defaultRate.invRate));
        }

        public static implicit operator float(Time t) => t.value;
        /// <summary>
        /// The two explicit casts use different units: (Time)5f is five seconds, while (Time)5 is
        /// five frames at the default rate, which is 0.05 seconds at 100 fps.
        /// </summary>
        public static explicit operator Time(float seconds) => new Time(seconds);
        public static explicit operator Time(int frames) => new Time(frames);

        public static Time operator +(Time a, Time b) => new Time(a.value + b.value);
        public static Time operator +(Time a, float b) => new Time(a.value + b);
        public static Time operator -(Time a, Time b) => new Time(a.value - b.value);
        public static Time operator -(Time a, float b) => new Time(a.value - b);
        public static Time operator *(Time a, float b) => new Time(a.value * b);

        /// <summary>
        /// Equality is an exact float comparison, so values that differ only by rounding, such as a
        /// sum of frame durations and the same time computed directly, compare unequal.
        /// </summary>
        public static bool operator ==(Time a, Time b) => a.value == b.value;
        public static bool operator !=(Time a, Time b) => a.value != b.value;
        public static bool operator <(Time a, Time b) => a.value < b.value;
        public static bool operator >(Time a, Time b) => a.value > b.value;
        public static bool operator <=(Time a, Time b) => a.value <= b.value;
        public static bool operator >=(Time a, Time b) => a.value >= b.value;

        public static bool operator ==(Time a, float b) => a.value == b;
        public static bool operator !=(Time a, float b) => a.value != b;
        public static bool operator <(Time a, float b) => a.value < b;
        public static bool operator >(Time a, float b) => a.value > b;
        public static bool operator <=(Time a, float b) => a.value <= b;
        public static bool operator >=(Time a, float b) => a.value >= b;

        public override bool Equals(object obj) {
            if (obj is Time t) return Equals(t);
            return false;
        }
        public bool Equals(Time other) => value == other.value;
        public override int GetHashCode() => value.GetHashCode();

        public int CompareTo(float obj) {
            if (value > obj) return 1;
            else if (value < obj) return -1;
            return 0;
        }
        public int CompareTo(Time otherTime) {
            if (value > otherTime.value) return 1;
            else if (value < otherTime.value) return -1;
            return 0;
        }
        public int CompareTo(object obj) {
            if (obj is Time t) return CompareTo(t);
            return 0;
        }
        public float GetSearchableValue() {
            return value;
        }

        public override string ToString() => ToString(defaultRate);
        /// <summary>
        /// customRate must be non-null; unlike GetFrame there is no fallback to the default. The
        /// rate is rounded to whole frames, so 29.97 splits as 30, and a rate below 0.5 throws
        /// DivideByZeroException. All fields come from the same rounded frame count, so they stay
        /// consistent near a frame boundary. Example at 100 fps: 3725.5 s gives 372550 frames, shown
        /// as "01:02:05:50". Under a minute the output shortens to "SS:FF", and under a second to
        /// "FFf".
        /// </summary>
        public string ToString(TimeFrameRate customRate) {
            int framesWhole = GetFrame(customRate);

            int rate = (int)Math.Round(customRate.rate);
            int hours = framesWhole / (3600 * rate);
            int minutes = (framesWhole / (60 * rate)) % 60;
            int seconds = (framesWhole / rate) % 60;
            int frames = framesWhole % rate;

            if (hours == 0 && minutes == 0 && seconds == 0)
                return $"{frames:D2}f";
            else if (hours == 0 && minutes == 0)
                return $"{seconds:D2}:{frames:D2}";

            return $"{hours:D2}:{minutes:D2}:{seconds:D2}:{frames:D2}";
        }
        /// <summary>
        /// Uses the same arithmetic as ToString(TimeFrameRate), with the same need for a non-null
        /// customRate, but always prints all four fields; for example, 0.5 s at 100 fps gives
        /// "00:00:00:50" rather than "50f".
        /// </summary>
        public string ToTimeCodeString(TimeFrameRate customRate) {
            int framesWhole = GetFrame(customRate);
            int rate = (int)Math.Round(customRate.rate);
            int hours = framesWhole / (3600 * rate);
            int minutes = (framesWhole / (60 * rate)) % 60;
            int seconds = (framesWhole / rate) % 60;
            int frames = framesWhole % rate;
            return $"{hours:D2}:{minutes:D2}:{seconds:D2}:{frames:D2}";
        }
        /// <summary>
        /// Returns the four timecode fields derived from one rounded frame count, with the same
        /// non-null requirement on customRate as the string forms.
        /// </summary>
        public void ToTimeCode(out int hours, out int minutes, out int seconds, out int frames, TimeFrameRate customRate) {
            int framesWhole = GetFrame(customRate);

            int rate = (int)Math.Round(customRate.rate);
            hours = framesWhole / (3600 * rate);
            minutes = (framesWhole / (60 * rate)) % 60;
            seconds = (framesWhole / rate) % 60;
            frames = framesWhole % rate;
        }

        #region Helper Methods
        public float GetSeconds() => value;
        public double GetSecondsDouble() => value;
        public double GetMillisecondsDouble() => value * 1000.0;
        public void SetMilliseconds(long milliseconds) { value = 0.001f * milliseconds; }
        /// <summary>
        /// Truncates toward zero instead of rounding, so 0.0019 s gives 1.
        /// </summary>
        public int GetMilliseconds() => (int)(value * 1000f);

        /// <summary>
        /// Rounds to the nearest frame using Math.Round's default midpoint-to-even rule. At 100
        /// fps, 0.125 s is 12.5 frames and becomes 12, not 13.
        /// </summary>
        public int GetFrame() => (int)Math.Round(value * GetDefaultFrameRate());
        public int GetFrame(TimeFrameRate customRate = null) => (int)Math.Round(value * (customRate?.rate ?? defaultRate.rate));
        public float GetFramePrecise() => (float)(value * GetDefaultFrameRate());
        public float GetFramePrecise(TimeFrameRate customRate = null) => (float)(value * (customRate?.rate ?? defaultRate.rate));

        /// <summary>
        /// Time is a struct, so these setters change only the variable they are called on; calling
        /// one on a copy, such as a value returned from a property, leaves the source unchanged.
        /// </summary>
        public void SetFrame(int frames) => value = (float)(frames * GetDefaultInvFrameRate());
        public void SetFramePrecise(float frames) => value = (float)(frames * GetDefaultInvFrameRate());
        public void SetSeconds(float seconds) => value = seconds;
        public void SetSecondsDouble(double seconds) => value = (float)seconds;
        /// <summary>
        /// Unlike the other rate-taking members here, this overload has no fallback to the default
        /// rate, so customRate must be non-null.
        /// </summary>
        public void SetFrame(int frames, TimeFrameRate customRate) => value = (float)(frames * customRate.invRate);

        /// <summary>
        /// Divides the seconds by TimeLong.TICK_DURATION and truncates toward zero on the cast to
        /// long.
        /// </summary>
        public long GetTicks() => (long)(value / TimeLong.TICK_DURATION);
        public void SetTicks(long ticks) => value = (float)(ticks * TimeLong.TICK_DURATION);

        /// <summary>
        /// Treats anything within 0.0001 s of zero, of either sign, as zero; at 100 fps that is
        /// well under one frame (0.01 s).
        /// </summary>
        public bool IsZero() => Math.Abs(value) < 0.0001f;

        public static Time Max(Time t1, Time t2) => t1.value >= t2.value ? t1 : t2;
        public static Time Min(Time t1, Time t2) => t1.value < t2.value ? t1 : t2;
        #endregion
    }
}
