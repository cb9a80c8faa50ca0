using Jalvorix.MotionEngine.AnimX.abstractions;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.AnimX;

/// <summary>
/// A float curve of keys with in and out tangents, as <see cref="FloatCurveEvaluator"/> reads it.
/// Keys are sorted by time.
/// </summary>
public interface IAnimXCurve
{
	int KeyCount { get; }

	TimeStruct StartTime { get; }

	TimeStruct EndTime { get; }

	InfinityType PreInfinityType { get; }

	InfinityType PostInfinityType { get; }

	/// <summary>
	/// Weighted tangents: their length shapes the span (Bézier); otherwise only their slope does (Hermite).
	/// </summary>
	bool IsWeighted { get; }

	float GetKeyValueAt(int index);

	TimeStruct GetKeyTimeAt(int index);

	void GetKeyTangentsAt(int index, out Tangent tanIn, out Tangent tanOut);

	/// <summary>
	/// The index of the key at <paramref name="time"/>, or else of the first key after it.
	/// </summary>
	int FindClosestRightSideKey(TimeStruct time);

	/// <summary>
	/// Whether the span starting at key <paramref name="prev"/> is a straight line.
	/// </summary>
	bool GetLinearInterpolationAt(int prev);
}
