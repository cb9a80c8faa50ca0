/*
 * Holds what is needed to find and swap one float channel curve: its layer, the reference key and
 * track it was found under, its parent vector or quaternion curve, and the curve itself.
 */
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.AnimationEditor.Server;

public sealed class AnimationCurveIndex
{
    public AnimationCurveIndex(AnimationLayer parent, AnimatableReferenceKey referenceKey, IAnimationPath path,
        ICurve parentCurve, Action<ICurve> replace, ICurve curve)
    {
        Parent = parent;
        IndexedKey = referenceKey;
        IndexedPath = path;
        IndexedParentCurve = parentCurve;
        Replace = replace;
        IndexedCurve = curve;
    }

    public AnimationLayer Parent { get; set; }

    public AnimatableReferenceKey IndexedKey { get; set; }

    public IAnimationPath IndexedPath { get; set; }

    public ICurve IndexedParentCurve { get; set; }

    /// <summary>
    /// Writes a replacement curve into the parent curve's slot for this channel.
    /// </summary>
    public Action<ICurve> Replace { get; set; }

    public ICurve IndexedCurve { get; set; }
}
