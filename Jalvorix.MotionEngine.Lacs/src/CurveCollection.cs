using System.Collections.Generic;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// Groups the curves for one animatable reference, keyed by the path each curve drives.
    /// </summary>
    public class CurveCollection
    {
        /// <summary>
        /// An internal data object, which holds collections of animation curves that form an
        /// abstracted whole. 
        /// </summary>
        public Dictionary<IAnimationPath, ICurve> Curves { get; set; }
    }
}
