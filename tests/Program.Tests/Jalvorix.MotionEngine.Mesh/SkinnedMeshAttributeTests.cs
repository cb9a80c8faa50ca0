/*
 * Tests how a skinned mesh attribute takes curve values for blendshape weights: a curve updates
 * only a weight that already exists, and a segment or curve of the wrong type is refused with an
 * exception.
 */
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.Mesh;

public class SkinnedMeshAttributeTests
{
    // A curve holding one value at every time; only here to feed values to the attribute.
    private sealed class ConstantCurve<T>(T value) : ICurve<T>
    {
        public T Evaluate(TimeStruct time) => value;
        public bool IsEmpty => false;
        public TimeStruct GetStartTime() => TimeStruct.Zero;
        public TimeStruct GetEndTime() => TimeStruct.Zero;
    }

    [Fact]
    public void Curves_drive_only_blendshape_weights_that_were_set()
    {
        var attribute = new SkinnedMeshAttribute();
        attribute.SetBlendShapeWeight("smile", 0.1f);

        attribute.EvaluateCurveAndApplyToPropertySegment(new BlendshapeWeightSegment("smile"), new ConstantCurve<float>(0.7f), TimeStruct.Zero);
        attribute.EvaluateCurveAndApplyToPropertySegment(new BlendshapeWeightSegment("blink"), new ConstantCurve<float>(0.9f), TimeStruct.Zero);

        Assert.Equal(0.7f, attribute.GetBlendShapeWeightOrDefault("smile"));
        // 'blink' was never set, so its curve is ignored and it still reads the default 0.
        Assert.Equal(0f, attribute.GetBlendShapeWeightOrDefault("blink"));
    }

    [Fact]
    public void Wrong_segment_or_curve_type_is_refused()
    {
        var attribute = new SkinnedMeshAttribute();
        attribute.SetBlendShapeWeight("smile", 0f);

        // A position segment isn't a blendshape segment, and a blendshape weight needs a float
        // curve, not an int one.
        Assert.Throws<ArgumentException>(() =>
            attribute.EvaluateCurveAndApplyToPropertySegment(new LocalPositionSegment(), new ConstantCurve<float>(1f), TimeStruct.Zero));
        Assert.Throws<InvalidCurveException>(() =>
            attribute.EvaluateCurveAndApplyToPropertySegment(new BlendshapeWeightSegment("smile"), new ConstantCurve<int>(1), TimeStruct.Zero));
    }
}
