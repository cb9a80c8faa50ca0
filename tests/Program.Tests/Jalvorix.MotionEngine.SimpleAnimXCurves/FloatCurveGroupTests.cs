/*
 * Checks SimplePositionCurve as a group of three float curves: its time span comes from the axis
 * curves that hold keys, and SetKey and Evaluate split a Vector3 across the axes and join it
 * again.
 */
using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.SimpleAnimXCurves;

public class FloatCurveGroupTests
{
    private static TimeStruct S(double seconds) => TimeStruct.FromSeconds(seconds);

    [Fact]
    public void GroupAsCurve_SpansItsNonEmptyCurves()
    {
        var position = new SimplePositionCurve();
        ICurve curve = position;
        Assert.True(curve.IsEmpty);
        Assert.Equal(TimeStruct.Zero, curve.GetEndTime());

        // X keyed from 1s to 3s, Y from 0.5s to 2s, Z left empty.
        position.GetCurves()[0].AddKey(S(1), 1f);
        position.GetCurves()[0].AddKey(S(3), 2f);
        position.GetCurves()[1].AddKey(S(0.5), 1f);
        position.GetCurves()[1].AddKey(S(2), 2f);

        Assert.False(curve.IsEmpty);
        // The span runs from the earliest start, 0.5 s on Y, to the latest end, 3 s on X; the
        // empty Z curve is left out.
        Assert.Equal(S(0.5), curve.GetStartTime());
        Assert.Equal(S(3), curve.GetEndTime());
    }

    [Fact]
    public void SetKey_KeysEachAxis_AndEvaluateCombinesThem()
    {
        var position = new SimplePositionCurve();
        position.SetKey(S(0), new Vector3(0, 2, 4));
        position.SetKey(S(1), new Vector3(1, 4, 8));

        // Halfway between the keys each axis sits at its midpoint: 0 to 1, 2 to 4 and 4 to 8 give
        // 0.5, 3 and 6.
        Assert.Equal(new Vector3(0.5f, 3, 6), position.Evaluate(S(0.5)));
    }
}
