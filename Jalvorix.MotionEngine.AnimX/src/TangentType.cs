namespace Jalvorix.MotionEngine.AnimX;

/// <summary>
/// How a key's tangent was made. The evaluator reads only the out tangent's Step and StepNext, which
/// pick the span mode; every other type is evaluated from the stored tangent values.
/// </summary>
public enum TangentType
{
	/// <summary>
	/// The tangent type information is stored in the Slopes.
	/// </summary>
	Global,
	Fixed,
	Linear,
	Flat,
	/// <summary>
	/// The span after the key holds the key's value.
	/// </summary>
	Step,
	Slow,
	Fast,
	Smooth,
	Clamped,
	Auto,
	Sine,
	Parabolic,
	Log,
	Plateau,
	/// <summary>
	/// The span after the key takes the next key's value.
	/// </summary>
	StepNext,
}
