using System.Collections.Generic;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs.Constraints;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// A collection of Curves to be animated over time.
    /// </summary>
    public class AnimationAction
    {
        /// <summary>
        /// The name of the AnimationAction.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The collections of curve objects, keyed by their references.
        /// </summary>
        public Dictionary<AnimatableReferenceKey, CurveCollection> CurveCollection { get; set; }

        /// <summary>
        /// Post processing steps for the animation action.
        /// </summary>
        public List<IAnimationConstraint> Constraints { get; set; }
    }
}
