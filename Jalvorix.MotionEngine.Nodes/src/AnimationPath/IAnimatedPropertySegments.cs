using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// Something animation can drive through property segments: a node's transform, or a node
/// attribute found by its Name from a path's attribute segment.
/// </summary>
public interface IAnimatedPropertySegments
{
    string Name { get; }

    /// <summary>
    /// Evaluates the curve at the time and writes the value to the property the segment names.
    /// </summary>
    void EvaluateCurveAndApplyToPropertySegment(INodeAttributePropertySegment propertySegment, ICurve curve, TimeStruct time);
}
