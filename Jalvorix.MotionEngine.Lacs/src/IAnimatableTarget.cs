using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// Implemented by scene adapters that apply one curve at one time to the node bound by the
    /// path.
    /// </summary>
    public interface IAnimatableTarget
    {
        /// <summary>
        /// Sets a node, matching the animation binding, to the specified frame. 
        /// </summary>
        void PlayCurveForKeyAtTime(IAnimationPath path, ICurve value, TimeStruct time);
    }

    /// <summary>
    /// Resolves a layered path to the adapter that owns the target, returning false when none is
    /// registered.
    /// </summary>
    public interface IAnimatableTargetMap
    {
        bool TryGetTarget(AnimatableCollection.AnimatablePath path, out IAnimatableTarget target);
    }
}
