namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// Unique key for a reference to an animatable object in a scene.
    /// </summary>
    public readonly record struct AnimatableReferenceKey(string Key = null);
}
