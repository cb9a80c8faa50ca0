namespace Jalvorix.MotionEngine.AnimX.abstractions;

/// <summary>
/// Methods for transitioning between keyframe spans.
/// </summary>
internal enum SpanInterpolationMethod
{
	/// <summary>
	/// Smooth interpolation that can create curved transitions between keyframes.
	/// </summary>
	Bezier = 0,

	/// <summary>
	/// Straight line interpolation between keyframes.
	/// </summary>
	Linear = 1,

	/// <summary>
	/// Holds the previous keyframe's value until the context time reaches the keyframe.
	/// </summary>
	Step = 2,

	/// <summary>
	/// Holds the next keyframe's value immediately when the context time passes the previous keyframe.
	/// </summary>
	StepNext = 3,
}
