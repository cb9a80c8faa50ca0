/*
 * Binds an animation clip to the model it animates and the animatable path used to reach it; all
 * three must be non-null and can't change after construction, and ClipView matches these by clip
 * reference.
 */
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Nodes;

namespace Jalvorix.MotionEngine.MotionEngine;

public class ClipTarget
{
    public readonly AnimationClip Clip;
    public readonly AnimationModel Target;
    public readonly AnimatablePath Path;
    
    public ClipTarget(AnimationClip clip, AnimationModel target, AnimatablePath path)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(path);

        Clip = clip;
        Target = target;
        Path = path;
    }
}
