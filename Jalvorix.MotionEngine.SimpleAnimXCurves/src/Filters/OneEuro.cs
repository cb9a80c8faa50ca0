/*
 * Smooths a curve with the One Euro filter, an adaptive low-pass filter. The curve is sampled at a
 * fixed rate across the range, each sample passes through Step with a State carried by ref from
 * one sample to the next, and the filtered keys replace the range through
 * CurveHelper.ReplaceKeysAtRange. Slow motion is smoothed strongly and fast motion is followed
 * closely, because the cutoff grows with the estimated speed.
 */
using Jalvorix.MotionEngine.Time;
using System.Runtime.CompilerServices;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves.Filters;

public static class OneEuro
{
    private struct State
    {
        public float MinCutoff;
        public float Beta;
        public bool IsFirstTime;
        /// <summary>
        /// Holds the previous sample time, filtered value and filtered derivative, in that order.
        /// </summary>
        public (TimeStruct, float, float) Prev;

        public State(float minCutoff, float beta)
        {
            MinCutoff = minCutoff;
            Beta = beta;
            IsFirstTime = true;
            Prev = (TimeStruct.Zero, 0, 0);
        }
    }

    public static void Filter(SimpleFloatCurve curve, TimeStruct sampleRate, float minCutoff, float beta, TimeRange? range = null)
    {

        ArgumentNullException.ThrowIfNull(curve);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual((float)sampleRate.Ticks, 0f, nameof(sampleRate));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(minCutoff, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(beta, 0);

        if (range is TimeRange && range.Value.End < range.Value.Start)
        {
            throw new ArgumentException("Start of given range must be smaller than the End", nameof(range));
        }

        var timeRange = range ?? (curve.IsEmpty ? TimeRange.Zero : new TimeRange(curve.StartTime, curve.EndTime));



        // Each call starts a fresh State, so the first sample of every range passes through
        // unfiltered.
        State state = new(minCutoff, beta);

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

            foreach (var time in FrameTimeEnumerable.AllFrameTimes(timeRange.Start, timeRange.End, sampleRate))
            {
                keys.Add(new FloatKey(time, Step(time, curve.Evaluate(time), ref state)));
            }
        }

        CurveHelper.ReplaceKeysAtRange(curve, keys);
    }

    private static float Step(TimeStruct t, in float x, ref State state)
    {
        var te = (t - state.Prev.Item1).GetSeconds<float>();

        if (state.IsFirstTime)
        {
            state.Prev = (t, x, 0.0f);

            state.IsFirstTime = false;

            return state.Prev.Item2;
        }

        // Samples closer than 10 microseconds repeat the last output and leave the state
        // unchanged, which avoids dividing by a near-zero interval.
        if (te < 0.00001f)
        {
            return state.Prev.Item2;
        }

        var td = (x - state.Prev.Item2) / te;
        // The derivative is smoothed with a fixed cutoff of 1 Hz.
        var dx = float.Lerp(state.Prev.Item3, td, Alpha(te, 1));



        var cutoff = state.MinCutoff + state.Beta * MathF.Abs(dx);
        var x_hat = float.Lerp(state.Prev.Item2, x, Alpha(te, cutoff));

        state.Prev = (t, x_hat, dx);

        return x_hat;
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Alpha(float t_e, float cutoff)
    {
        // Exponential smoothing factor for a cutoff frequency and an interval in seconds. Example:
        // cutoff 1 and interval 1/30 s give tau ≈ 0.209 and alpha ≈ 0.173.
        var tau = 2.0f * MathF.PI * cutoff * t_e;
        return tau / (tau + 1.0f);
    }
}
