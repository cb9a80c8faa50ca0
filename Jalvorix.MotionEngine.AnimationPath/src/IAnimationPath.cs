namespace Jalvorix.MotionEngine.AnimationPath
{
    /// <summary>
    /// Addresses one animated property below an animatable reference. Paths are dictionary keys
    /// (a curve collection's curves, the blend buffers of the player), so every implementation
    /// compares by value: two paths built separately for the same property must be equal and hash
    /// alike, or the curves of different layers for one property are never blended together.
    /// </summary>
    public interface IAnimationPath : IEquatable<IAnimationPath>
    {
    }
}
