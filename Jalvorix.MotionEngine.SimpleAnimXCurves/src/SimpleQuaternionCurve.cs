/*
 * Stores a rotation as four independent float curves, one per quaternion component, each created
 * on the first AddKey. Evaluation reads every component separately, falling back to 0 for X, Y and
 * Z and to 1 for W, so a curve with no component curves yields identity. The result is not
 * normalized, so values between keys may not be unit length.
 */
using System;
using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Time;
using System.Text.Json.Serialization;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
	/// <summary>
	/// Curves to represent a quaternion
	/// </summary>
    public class SimpleQuaternionCurve : ICurve<Quaternion>, ICloneable
    {
        public SimpleFloatCurve XCurve { get; set; }
        public SimpleFloatCurve YCurve { get; set; }
        public SimpleFloatCurve ZCurve { get; set; }
        public SimpleFloatCurve WCurve { get; set; }

        /// <summary>
        /// Returns true if all axes are null or <see cref="SimpleFloatCurve.IsEmpty"/> is true
        /// </summary>
        [JsonIgnore] public bool IsEmpty => (XCurve?.IsEmpty ?? true) && (YCurve?.IsEmpty ?? true) &&
                                            (ZCurve?.IsEmpty ?? true) && (WCurve?.IsEmpty ?? true);

        /// <summary>
        /// Returns the earliest start <see cref="TimeStruct"/> between all of the underlying curves
        /// </summary>
		public TimeStruct GetStartTime()
		{
			// StartTime reads the first key, so each non-null component needs at least one key.
			// With all four null, the result is FromTicks(long.MaxValue).
			long time = long.MaxValue;
			time = Math.Min(time, XCurve?.StartTime.Ticks ?? long.MaxValue);
			time = Math.Min(time, YCurve?.StartTime.Ticks ?? long.MaxValue);
			time = Math.Min(time, ZCurve?.StartTime.Ticks ?? long.MaxValue);
			time = Math.Min(time, WCurve?.StartTime.Ticks ?? long.MaxValue);

			return TimeStruct.FromTicks(time);
		}

		/// <summary>
		/// Returns the latest end <see cref="TimeStruct"/> between all of the underlying curves
		/// </summary>
		public TimeStruct GetEndTime()
		{
			// Mirrors the start search; with all four null, the result is
			// FromTicks(long.MinValue).
			long time = long.MinValue;
			time = Math.Max(time, XCurve?.EndTime.Ticks ?? long.MinValue);
			time = Math.Max(time, YCurve?.EndTime.Ticks ?? long.MinValue);
			time = Math.Max(time, ZCurve?.EndTime.Ticks ?? long.MinValue);
			time = Math.Max(time, WCurve?.EndTime.Ticks ?? long.MinValue);

			return TimeStruct.FromTicks(time);
		}

		public Quaternion Evaluate(TimeStruct time)
		{
			var result = Quaternion.Identity;

            result.X = XCurve?.Evaluate(time) ?? 0;
            result.Y = YCurve?.Evaluate(time) ?? 0;
            result.Z = ZCurve?.Evaluate(time) ?? 0;
            result.W = WCurve?.Evaluate(time) ?? 1;

            return result;
        }

        /// <summary>
        /// Appends one key per component at the same time with default tangents. Nothing is sorted,
        /// so keys stay in the order they are added.
        /// </summary>
        public void AddKey(TimeStruct time, Quaternion rotation)
        {
            XCurve ??= new SimpleFloatCurve();
            XCurve.AddKey(time, rotation.X, default, default);

            YCurve ??= new SimpleFloatCurve();
            YCurve.AddKey(time, rotation.Y, default, default);

            ZCurve ??= new SimpleFloatCurve();
            ZCurve.AddKey(time, rotation.Z, default, default);

            WCurve ??= new SimpleFloatCurve();
            WCurve.AddKey(time, rotation.W, default, default);
        }

        public object Clone()
        {
            // Each component is cloned through SimpleFloatCurve.Clone, which copies every key, so
            // changing a key's value or time in the clone leaves this curve unchanged.
            return new SimpleQuaternionCurve
            {
                XCurve = XCurve?.Clone() as SimpleFloatCurve,
                YCurve = YCurve?.Clone() as SimpleFloatCurve,
                ZCurve = ZCurve?.Clone() as SimpleFloatCurve,
                WCurve = WCurve?.Clone() as SimpleFloatCurve,
            };
        }
    }
}
