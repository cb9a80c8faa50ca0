/*
 * Checks that the curve fitter reduces a densely baked float curve to fewer Bézier keys while
 * staying within a given error, and that it returns false and leaves the curve unchanged when it
 * can't. The fitter writes absolute control points, so they are turned into tangents before the
 * fitted curve is sampled against the baked one.
 */
using System;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.CurveFitter;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.CurveFitter;

public class SimpleCurveFitTests
{
    /// <summary>A curve baked at 30 fps over 2 seconds, straight between the frames.</summary>
    private static SimpleFloatCurve Baked(Func<double, double> f)
    {
        var curve = new SimpleFloatCurve();
        for (int frame = 0; frame <= 60; frame++)
            curve.AddKey(TimeStruct.FromTicks(frame * TimeSpan.TicksPerSecond / 30), (float)f(frame / 30.0));
        return curve;
    }

    /// <summary>
    /// The fitter writes absolute control points; turn them into tangents the way the
    /// applyCurveFitting job does.
    /// </summary>
    private static void ControlPointsToTangents(SimpleFloatCurve curve)
    {
        for (var i = 0; i < curve.KeyCount; i++)
        {
            curve.GetKeyTangentsAt(i, out var tanIn, out var tanOut);
            float seconds = curve.GetKeyTimeAt(i).GetSeconds<float>();
            float value = curve.GetKeyValueAt(i);
            // A cubic Bézier's end slope is three times the offset to its control point: a key at
            // 1 s, value 0.5, with outgoing control point (1.1, 0.6) gets tangent (0.3, 0.3);
            // incoming offsets point backwards, hence -3. The first key has no incoming span and
            // the last no outgoing one, so those are left alone.
            if (i > 0)
                tanIn = new Tangent((tanIn.X - seconds) * -3f, (tanIn.Y - value) * -3f);
            if (i < curve.KeyCount - 1)
                tanOut = new Tangent((tanOut.X - seconds) * 3f, (tanOut.Y - value) * 3f);
            curve.SetKeyTangentsAt(i, tanIn, tanOut);
        }
    }

    [Theory]
    [InlineData(0.01f)]
    [InlineData(0.001f)]
    public void TryFitFloatCurve_StaysWithinMaxErrorWithFewerKeys(float maxError)
    {
        Func<double, double> f = t => Math.Sin(t * 3) + 0.3 * t * t;
        var original = Baked(f);
        var fitted = (SimpleFloatCurve)original.Clone();

        Assert.True(SimpleCurveFit.TryFitFloatCurve(fitted, maxError));
        // 61 keys, so at most 30 may remain.
        Assert.InRange(fitted.KeyCount, 2, original.KeyCount / 2);
        Assert.Equal(original.StartTime, fitted.StartTime);
        Assert.Equal(original.EndTime, fitted.EndTime);

        ControlPointsToTangents(fitted);
        for (int i = 0; i <= 240; i++)
        {
            var time = TimeStruct.FromTicks(i * TimeSpan.TicksPerSecond / 120);
            // Sampled at 120 Hz over 0–2 s, twice as densely as the keys, with 1% slack on the
            // bound.
            Assert.InRange(fitted.Evaluate(time) - original.Evaluate(time), -maxError * 1.01f, maxError * 1.01f);
        }
    }

    [Fact]
    public void TryFitFloatCurve_FailsAndLeavesCurve_WhenASpanCannotBeMatched()
    {
        // A step between two frames can't be followed by one Bézier span.
        var curve = Baked(t => t < 1 ? 0 : 1);
        // Key 29 (value 0) then steps straight to key 30 (value 1) at 1 s.
        curve.Keys[29].TangentOut = new Tangent { Type = TangentType.Step };
        var before = (SimpleFloatCurve)curve.Clone();

        Assert.False(SimpleCurveFit.TryFitFloatCurve(curve, 0.01f));
        // Compared key by key with the untouched clone.
        Assert.Equal(before.Keys, curve.Keys);


        // Two keys leave nothing to reduce.
        var twoKeys = new SimpleFloatCurve();
        twoKeys.AddKey(TimeStruct.Zero, 0f);
        twoKeys.AddKey(TimeStruct.FromSeconds(1.0), 1f);
        Assert.False(SimpleCurveFit.TryFitFloatCurve(twoKeys, 0.01f));
    }
}
