using System;
using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
	/// <summary>
	/// Represents a rotation curve which contains, internally, 4 float curves representing each axis in a quaternion,
	/// or 3 float curves for an Euler order
	/// </summary>
	/// <remarks>Note that this would generally bear the value of per-frame computed representation of a quaternion when using
	/// something like Butterworth to create a smooth curve. To get a single key representation of a rotation curve, see <see cref="SimpleVector3Curve.EvaluateAsQuaternion"/>
	/// and <see cref="SimpleVector3Curve"/> and <see cref="SimplePositionCurve"/></remarks>
	public class SimpleRotationCurve : FloatCurveGroup<SimpleFloatCurve>, ICurve<Quaternion>, ICurve
    {
		public RotationOrder EulerOrder => _order;

		private RotationOrder _order;

        public SimpleRotationCurve() : base(4) {}
        /// <summary>
        /// Quaternion order uses 4 curves and every other order uses 3; EulerOrder is meant to
        /// match the count.
        /// </summary>
        public SimpleRotationCurve(RotationOrder order) : base(order == RotationOrder.Quaternion ? 4 : 3)
        { 
			_order = order;
        }

		public Quaternion Evaluate(TimeStruct time)
		{
			// Sized by CurveCount, so the Euler branch indexes only slots 0 to 2.
			Span<float> values = stackalloc float[CurveCount];

			// W defaults to 1 so that a missing W curve still yields identity.
			if(CurveCount == 4)
				values[3] = 1;

			EvaluateInternal(time, values);
			
			switch (_order)
			{
				// The raw components are used without normalizing.
				case RotationOrder.Quaternion:
					return new Quaternion(values[0], values[1], values[2], values[3]);
				case RotationOrder.EulerZXY:
					return QuaternionExtensions.ToQuaternionZXY(values[0], values[1], values[2]);
				// Any order other than Quaternion or ZXY gives identity; the parameterless
				// constructor also leaves the order at its default value.
				default:
					return Quaternion.Identity;
			}
		}
    }
}
