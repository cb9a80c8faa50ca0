namespace Jalvorix.MotionEngine.AnimX.abstractions;

/// <summary>
/// The shape of a Bézier span: weighted curves use the full Bézier (tangent length matters),
/// unweighted ones a Hermite cubic that reads only the tangents' slopes.
/// </summary>
internal enum CurveInterpolatorMethod
{
	Bezier,
	Hermite,
}
