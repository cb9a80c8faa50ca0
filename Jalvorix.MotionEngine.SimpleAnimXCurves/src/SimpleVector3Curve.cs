using System;
using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Mathf;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
	/// <summary>
	/// Separated curves of Vector3 (or position) into Each one of it's axis
	/// </summary>
    public class SimpleVector3Curve : ICurve<Vector3>, ICloneable
    {
        public SimpleFloatCurve XCurve { get; set; }
        public SimpleFloatCurve YCurve { get; set; }
        public SimpleFloatCurve ZCurve { get; set; }

		/// <summary>
		/// Returns true if all axes are null or <see cref="SimpleFloatCurve.IsEmpty"/> is true
		/// </summary>
		[JsonIgnore] public bool IsEmpty => (XCurve?.IsEmpty ?? true) && (YCurve?.IsEmpty ?? true) && (ZCurve?.IsEmpty ?? true);

		/// <summary>
		/// Returns the earliest start <see cref="TimeStruct"/> between all of the underlying curves
		/// </summary>
		public TimeStruct GetStartTime()
		{
			long time = long.MaxValue;
			// A non-null but empty axis curve throws here, because StartTime indexes Keys[0].
			time = Math.Min(time, XCurve?.StartTime.Ticks ?? long.MaxValue);
			time = Math.Min(time, YCurve?.StartTime.Ticks ?? long.MaxValue);
			time = Math.Min(time, ZCurve?.StartTime.Ticks ?? long.MaxValue);
			return TimeStruct.FromTicks(time);
		}

		/// <summary>
		/// Returns the latest end <see cref="TimeStruct"/> between all of the underlying curves
		/// </summary>
		public TimeStruct GetEndTime()
		{
			long time = long.MinValue;
			time = Math.Max(time, XCurve?.EndTime.Ticks ?? long.MinValue);
			time = Math.Max(time, YCurve?.EndTime.Ticks ?? long.MinValue);
			time = Math.Max(time, ZCurve?.EndTime.Ticks ?? long.MinValue);

			return TimeStruct.FromTicks(time);
		}

		public Vector3 Evaluate(TimeStruct time)
		{
			var result = Vector3.Zero;

            result.X = XCurve?.Evaluate(time) ?? 0;
            result.Y = YCurve?.Evaluate(time) ?? 0;
            result.Z = ZCurve?.Evaluate(time) ?? 0;

            return result;
        }

		/// <summary>
		/// <para> Creates a quaternion out of the Vector3 curve, treating its values as Euler angles in ZXY order </para>
		/// <para> Between two keys of the X curve, the quaternions of both keys are interpolated </para>
		/// </summary>
		public Quaternion EvaluateAsQuaternion(TimeStruct time)
		{
			// Without all three axes there is no shared key grid, so the Euler angles are
			// converted directly.
			if (XCurve == null || YCurve == null || ZCurve == null)
			{
				return Evaluate(time).ToQuaternionZXY();
			}

			// The Euler values of the surrounding keys are converted to quaternions first
			// and the result is interpolated between those quaternions
			var index = XCurve.FindClosestRightSideKey(time);
			// Index 0 means time is at or before the first key; the last index also covers times
			// past the end, where the interpolation factor exceeds 1.
			if (index > 0 && index < XCurve.KeyCount)
			{
				var timeOne = XCurve.GetKeyTimeAt(index - 1);
				var timeTwo = XCurve.GetKeyTimeAt(index);

				// Fraction across the segment. For keys at 2s and 4s evaluated at 3s, T is 0.5.
				float T = 1 / (timeTwo - timeOne).GetSeconds<float>() * (time - timeOne).GetSeconds<float>();
				var vectorOne = Evaluate(timeOne);
				var vectorTwo = Evaluate(timeTwo);
				// The key times come from the X curve, so the Y and Z axes are assumed to share
				// X's key times. Lerp is normalized and does not fix the sign of q versus -q.
				return Quaternion.Lerp(vectorOne.ToQuaternionZXY(), vectorTwo.ToQuaternionZXY(), T);
			}
			else
			{
				return Evaluate(time).ToQuaternionZXY();
			}
		}

        public void AddKey(TimeStruct time, Vector3 position)
        {
            XCurve ??= new SimpleFloatCurve();
            XCurve.AddKey(time, position.X, default, default);

            YCurve ??= new SimpleFloatCurve();
            YCurve.AddKey(time, position.Y, default, default);

            ZCurve ??= new SimpleFloatCurve();
            ZCurve.AddKey(time, position.Z, default, default);
        }

        public object Clone()
        {
            return new SimpleVector3Curve
            {
                XCurve = XCurve?.Clone() as SimpleFloatCurve,
                YCurve = YCurve?.Clone() as SimpleFloatCurve,
                ZCurve = ZCurve?.Clone() as SimpleFloatCurve,
            };
        }
    }
}
