/*
 * Thins a curve by removing interior keys inside a time range whose values lie within the
 * threshold of both neighbours. Without a range the whole curve is used, and the keys at the range
 * ends are kept.
 */
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves.Filters;

public static class KeyReduction
{
    public static void Filter(SimpleFloatCurve curve, float threshold, TimeRange? range = null)
    {
        ArgumentNullException.ThrowIfNull(curve);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(threshold, 0);

        if (range is TimeRange && range.Value.End < range.Value.Start)
        {
            throw new ArgumentException("Start of given range must be smaller than the End", nameof(range));
        }

        if (curve.IsEmpty)
        {
            return;
        }

        (TimeStruct start, TimeStruct end) = range is null ? (curve.StartTime, curve.EndTime) : (range.Value.Start, range.Value.End);

        int leftSideKey = curve.FindClosestRightSideKey(start);
        int rightSideKey = curve.FindClosestRightSideKey(end);
        // Steps back one key when the key found for end is not exactly at end, so the loop stays
        // inside the range.
        if (curve.Keys[rightSideKey].Time != end)
        {
            rightSideKey--;
        }

        for (int i = leftSideKey + 1; i < rightSideKey;)
        {
            var prev = curve.Keys[i - 1];
            var key = curve.Keys[i];
            var next = curve.Keys[i + 1];
            if (Math.Abs(prev.Value - key.Value) <= threshold
                && Math.Abs(next.Value - key.Value) <= threshold)
            {
                // After a removal the next key slides into index i, so i stays put and the right
                // bound drops by one. Later keys are compared against the surviving previous key.
                curve.Keys.RemoveAt(i);
                rightSideKey--;
            }
            else
            {
                i += 1;
            }
        }
    }
}
