using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.AnimX.abstractions;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.AnimX;

public class FloatCurveEvaluatorTests
{
    private static TimeStruct S(double seconds) => TimeStruct.FromSeconds(seconds);

    /// <summary>Keys (0s, 0), (1s, 1), (2s, 0.5) with the given tangents on every side.</summary>
    private static SimpleFloatCurve ThreeKeys(Tangent tangent)
    {
        var curve = new SimpleFloatCurve();
        curve.AddKey(S(0), 0f, tangent, tangent);
        curve.AddKey(S(1), 1f, tangent, tangent);
        curve.AddKey(S(2), 0.5f, tangent, tangent);
        return curve;
    }

    [Fact]
    public void Evaluate_GivesKeyValuesAtKeyTimes()
    {
        var curve = ThreeKeys(new Tangent(1f, 0f));

        Assert.Equal(0f, curve.Evaluate(S(0)), 5);
        Assert.Equal(1f, curve.Evaluate(S(1)), 5);
        Assert.Equal(0.5f, curve.Evaluate(S(2)), 5);
        Assert.Equal(0f, new SimpleFloatCurve().Evaluate(S(1)));
    }

    [Theory]
    [InlineData(0f, 0f, 0.25, 0.25f)]      // control points on the keys: a straight line
    [InlineData(1f, 0f, 0.25, 0.15625f)]   // flat tangents a span long: 3u^2 - 2u^3
    [InlineData(1f, 0f, 0.5, 0.5f)]
    [InlineData(1f, 0f, 1.5, 0.75f)]       // second span falls from 1 to 0.5 symmetrically
    [InlineData(3f, 3f, 0.25, 0.25f)]      // tangents along the line keep it straight
    public void Evaluate_InterpolatesSpanByTangents(float x, float y, double seconds, float expected)
    {
        var curve = ThreeKeys(new Tangent(x, y));

        Assert.Equal(expected, curve.Evaluate(S(seconds)), 4);
    }

    [Fact]
    public void Evaluate_WeightedTangentOutsideSpan_StaysMonotonicInTime()
    {
        // A control point beyond the next key is pulled back; the curve still rises from 0 to 1.
        var curve = new SimpleFloatCurve();
        curve.AddKey(S(0), 0f, default, new Tangent(6f, 3f));
        curve.AddKey(S(1), 1f, new Tangent(6f, 3f), default);

        float previous = 0f;
        for (int i = 1; i <= 10; i++)
        {
            float value = curve.Evaluate(S(i / 10.0));
            Assert.InRange(value, previous - 1e-5f, 1.00001f);
            previous = value;
        }
    }

    [Theory]
    [InlineData(TangentType.Step, 0.5, 0f)]
    [InlineData(TangentType.Step, 1.0, 1f)]
    [InlineData(TangentType.StepNext, 0.01, 1f)]
    public void Evaluate_StepTangents_HoldValues(TangentType type, double seconds, float expected)
    {
        var curve = new SimpleFloatCurve();
        curve.AddKey(S(0), 0f, default, new Tangent { Type = type });
        curve.AddKey(S(1), 1f);

        Assert.Equal(expected, curve.Evaluate(S(seconds)), 5);
    }

    [Theory]
    // keys (0s, 0) and (1s, 1), straight between them
    [InlineData(InfinityType.Constant, 1.25, 1f)]
    [InlineData(InfinityType.Constant, -0.5, 0f)]
    [InlineData(InfinityType.Linear, 1.25, 1.5f)]     // out tangent slope 2
    [InlineData(InfinityType.Linear, -0.5, -0.25f)]   // in tangent slope 0.5
    [InlineData(InfinityType.Cycle, 1.25, 0.25f)]
    [InlineData(InfinityType.Cycle, -0.25, 0.75f)]
    [InlineData(InfinityType.Cycle, -1.25, 0.75f)]
    [InlineData(InfinityType.CycleRelative, 2.25, 2.25f)]
    [InlineData(InfinityType.CycleRelative, -0.25, -0.25f)]
    [InlineData(InfinityType.CycleRelative, -1.25, -1.25f)]
    [InlineData(InfinityType.Oscillate, 1.25, 0.75f)]
    [InlineData(InfinityType.Oscillate, 2.25, 0.25f)]
    [InlineData(InfinityType.Oscillate, -0.25, 0.25f)]
    [InlineData(InfinityType.Oscillate, -1.25, 0.75f)]
    public void Evaluate_OutsideKeys_FollowsInfinityMode(InfinityType type, double seconds, float expected)
    {
        var curve = new SimpleFloatCurve { PreInfinityType = type, PostInfinityType = type };
        // Straight span: out control at (1/3, 1/3) and in control at (2/3, 2/3) whatever the slopes.
        curve.AddKey(S(0), 0f, new Tangent(2f, 1f), new Tangent(1f, 1f));
        curve.AddKey(S(1), 1f, new Tangent(1f, 1f), new Tangent(1f, 2f));

        Assert.Equal(expected, curve.Evaluate(S(seconds)), 4);
    }

    [Fact]
    public void Evaluate_UnweightedCurve_UsesTangentSlopesOnly()
    {
        var weighted = ThreeKeys(new Tangent(3f, 0f));
        var unweighted = new UnweightedCurve(ThreeKeys(new Tangent(3f, 0f)));

        // Hermite with flat ends is 3u^2 - 2u^3 whatever the tangent length; the long weighted
        // tangents pull the curve flatter near the key.
        Assert.Equal(0.15625f, FloatCurveEvaluator.Evaluate(unweighted, S(0.25)), 4);
        Assert.True(weighted.Evaluate(S(0.25)) < 0.15f);
    }

    private sealed class UnweightedCurve(SimpleFloatCurve inner) : IAnimXCurve
    {
        public int KeyCount => inner.KeyCount;
        public TimeStruct StartTime => inner.StartTime;
        public TimeStruct EndTime => inner.EndTime;
        public InfinityType PreInfinityType => inner.PreInfinityType;
        public InfinityType PostInfinityType => inner.PostInfinityType;
        public bool IsWeighted => false;
        public float GetKeyValueAt(int index) => inner.GetKeyValueAt(index);
        public TimeStruct GetKeyTimeAt(int index) => inner.GetKeyTimeAt(index);
        public void GetKeyTangentsAt(int index, out Tangent tanIn, out Tangent tanOut) => inner.GetKeyTangentsAt(index, out tanIn, out tanOut);
        public int FindClosestRightSideKey(TimeStruct time) => inner.FindClosestRightSideKey(time);
        public bool GetLinearInterpolationAt(int prev) => inner.GetLinearInterpolationAt(prev);
    }
}
