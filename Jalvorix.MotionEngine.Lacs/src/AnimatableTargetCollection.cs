using System.Collections.Generic;
using Jalvorix.MotionEngine.AnimationPath;
using static Jalvorix.MotionEngine.Lacs.AnimatableCollection.AnimatablePath;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// A basic animation target map that just holds a collection of targets keyed by their paths.
    /// </summary>
    public class AnimatableTargetCollection : IAnimatableTargetMap
    {
        /// <summary>
        /// The collection of animatable targets keyed by their paths.
        /// </summary>
        public readonly Dictionary<AnimatableCollection.AnimatablePath, IAnimatableTarget> Collection = new();

        /// <summary>
        /// Lookup relies on AnimatablePath value equality, so a path built separately with the same
        /// segments and key finds the same target.
        /// </summary>
        public bool TryGetTarget(AnimatableCollection.AnimatablePath path, out IAnimatableTarget target)
        {
            return Collection.TryGetValue(path, out target);
        }
    }
}
