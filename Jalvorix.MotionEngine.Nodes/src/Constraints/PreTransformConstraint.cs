using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs.Constraints;

namespace Jalvorix.MotionEngine.Nodes.Constraints;

/// <summary>
/// Places the referenced node's animated local transform in another frame: the rotate offset is
/// applied on top of the animated rotation and rotates the animated position, then the translate
/// offset is added (position' = R * position + T, rotation' = R * rotation). A null offset leaves
/// that part unchanged.
/// </summary>
public class PreTransformConstraint : IAnimationConstraint
{
    public NodeReference NodeReference { get; set; }

    public ICurve<Vector3> TranslateOffset { get; set; }

    public ICurve<Quaternion> RotateOffset { get; set; }
}
