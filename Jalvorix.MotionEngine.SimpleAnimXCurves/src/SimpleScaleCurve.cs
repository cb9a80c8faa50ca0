using System;
using System.Numerics;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
	/// <summary>
	/// Group of 3 float curves into a scale curve, each one representing one axis
	/// </summary>
    public class SimpleScaleCurve : FloatCurveGroup<SimpleFloatCurve>, ICurve<Vector3>
    {
        public SimpleScaleCurve() : base(3)
        {}

		public Vector3 Evaluate(TimeStruct time)
		{
			// Need to set all to 1 to ignore any curves which don't exist e.g. XY but  not Z
			Span<float> values = stackalloc float[3];
            // Missing axes read as 1, leaving scale unchanged on that axis.
            values.Fill(1);

			EvaluateInternal(time, values);

			return new Vector3(values);
		}
    }
}
