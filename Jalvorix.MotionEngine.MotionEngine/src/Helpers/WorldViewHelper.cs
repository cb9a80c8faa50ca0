using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.MotionEngine.MotionEngine.Helpers;

public static class WorldViewHelper
{
    /// <summary>
    /// Keeps only the models that a clip target of the clip points to. Like <see cref="ClipView"/>,
    /// matching is by reference and the clip targets are read on each query.
    /// </summary>
    public static void AttachModelFilterForClip(this WorldView.WorldView worldView, AnimationClip clip)
    {
        ArgumentNullException.ThrowIfNull(worldView);
        ArgumentNullException.ThrowIfNull(clip);

        worldView.AttachItemFilter<AnimationModel>(model => worldView.GetItems<ClipTarget>()
            .Any(clipTarget => ReferenceEquals(clipTarget.Clip, clip) && ReferenceEquals(clipTarget.Target, model)));
    }
}
