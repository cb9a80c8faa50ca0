using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// Evaluates a clip at a single clip time and passes the result to the targets resolved from
    /// the map.
    /// </summary>
    public interface IAnimationClipPlayer
    {
        /// <summary>
        /// Generates an animation for a specific, and instructs the adapters to play it frame by frame,
        /// using the supplied loop mode. 
        /// </summary>
        void PlaybackAtTime(AnimationClip clip, IAnimatableTargetMap animationTargets, TimeStruct time);
    }
}
