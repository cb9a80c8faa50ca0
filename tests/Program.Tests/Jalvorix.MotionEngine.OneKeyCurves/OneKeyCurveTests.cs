/*
 * Checks that a OneKeyCurve gives its one value at any time, even far before or after zero, is not
 * empty, and starts and ends at the same time.
 */
using System.Numerics;
using Jalvorix.MotionEngine.OneKeyCurves;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.OneKeyCurves;

public class OneKeyCurveTests
{
    [Fact]
    public void Evaluate_GivesTheKeyAtAnyTime_AndSpansNoTime()
    {
        var curve = new OneKeyCurve<Vector3>(new Vector3(1, 2, 3));

        Assert.Equal(new Vector3(1, 2, 3), curve.Evaluate(TimeStruct.FromSeconds(-5.0)));
        Assert.Equal(new Vector3(1, 2, 3), curve.Evaluate(TimeStruct.FromSeconds(50.0)));
        Assert.False(curve.IsEmpty);
        Assert.Equal(curve.GetStartTime(), curve.GetEndTime());
    }
}
