/*
 * A position curve built from three float curves, one per axis in X, Y, Z order, evaluated through
 * the group's shared evaluation into a stack buffer.
 */
using System;
using System.Numerics;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
	/// <summary>
	/// Group of 3 float curves into a position curve, each one representing one axis
	/// </summary>
    public class SimplePositionCurve : FloatCurveGroup<SimpleFloatCurve>, ICurve<Vector3>
    {
        public SimplePositionCurve() : base(3)
        {}

		public Vector3 Evaluate(TimeStruct time)
		{
			Span<float> values = stackalloc float[3];

			EvaluateInternal(time, values);

			return new Vector3(values);
		}

		/// <summary>
		/// Appends to all three axes with default tangents; it neither sorts nor replaces a key
		/// already at that time.
		/// </summary>
		public void SetKey(TimeStruct time, Vector3 value)
		{
			_curves[0].AddKey(time, value.X, new Tangent(), new Tangent());
			_curves[1].AddKey(time, value.Y, new Tangent(), new Tangent());
			_curves[2].AddKey(time, value.Z, new Tangent(), new Tangent());
		}
    }
}
