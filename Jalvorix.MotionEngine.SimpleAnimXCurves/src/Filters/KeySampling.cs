/*
 * Resamples a curve at a fixed rate: it evaluates the curve at each frame time across the range,
 * collects the results as new keys and passes them to CurveHelper.ReplaceKeysAtRange. An empty
 * curve given no range samples a single key at the start of TimeRange.Zero.
 */
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves.Filters;

public static class KeySampling
{
    public static void Filter(SimpleFloatCurve curve, TimeStruct sampleRate, TimeRange? range = null)
    {
        ArgumentNullException.ThrowIfNull(curve);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual((float)sampleRate.Ticks, 0f, nameof(sampleRate));

        if (range is TimeRange && range.Value.End < range.Value.Start)
        {
            throw new ArgumentException("Start of given range must be smaller than the End", nameof(range));
        }

        var timeRange = range ?? (curve.IsEmpty ? TimeRange.Zero : new TimeRange(curve.StartTime, curve.EndTime));



        List<FloatKey> keys = new List<FloatKey>();
        if (timeRange.Start == timeRange.End)
        {
            // In this case, the frame time iteration would produce no result
            FloatKey key = new FloatKey(timeRange.Start, curve.Evaluate(timeRange.Start));
            keys.Add(key);
        }
        else
        {
            //+1 for extra key at the end
            int numSamples = (int)((timeRange.End - timeRange.Start).Ticks / sampleRate.Ticks);
            numSamples += 1;
            // At least two samples for interpolation
            numSamples = int.Max(numSamples, 2);

            keys.Capacity = numSamples;
            // Each sample reads the original curve, because the keys are replaced only after the
            // loop.
            foreach (var time in FrameTimeEnumerable.AllFrameTimes(timeRange.Start, timeRange.End, sampleRate))
            {
                keys.Add(new FloatKey(time, curve.Evaluate(time)));
            }
        }

        CurveHelper.ReplaceKeysAtRange(curve, keys);
    }

}
