namespace Jalvorix.MotionEngine.AnimX.abstractions;

/// <summary>
/// What a curve gives before its first key (pre infinity) or after its last key (post infinity).
/// </summary>
public enum InfinityType
{
	/// <summary>
	/// Holds the first or last key's value.
	/// </summary>
	Constant,

	/// <summary>
	/// Continues along the first key's in tangent or the last key's out tangent.
	/// </summary>
	Linear,

	/// <summary>
	/// Repeats the keyed range.
	/// </summary>
	Cycle,

	/// <summary>
	/// Repeats the keyed range, each repetition offset by the difference of the last and first values.
	/// </summary>
	CycleRelative,

	/// <summary>
	/// Repeats the keyed range forwards and backwards in turn.
	/// </summary>
	Oscillate,
}
