namespace Jalvorix.MotionEngine.Lacs.Constraints
{
    /// <summary>
    /// A post processing step of an animation action. The player collects the constraints of every
    /// layer, weighted by the layer's blend, and applies them after the layers' curves.
    /// </summary>
    public interface IAnimationConstraint
    {
    }
}
