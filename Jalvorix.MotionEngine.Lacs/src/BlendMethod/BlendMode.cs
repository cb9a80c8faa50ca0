namespace Jalvorix.MotionEngine.Lacs.BlendMethod
{
    /// <summary>
    /// Method to be used when applying a track to the source. These methods define how to combine
    /// source and keys, when previous tracks already wrote to the source.
    /// </summary>
    public enum BlendMode
    {
        /// <summary>
        /// Overwrites whatever earlier layers wrote.
        /// </summary>
        Replace,
        CrossBlend,
        /// <summary>
        /// Adds to what earlier layers wrote rather than replacing it.
        /// </summary>
        Additive,
        /// <summary>
        /// Replaces what earlier layers wrote at full weight, whatever the layer's blend curve says.
        /// </summary>
        Override,
        /// <summary>
        /// Adds the layer's value to what earlier layers wrote, weighted by the blend value, for
        /// example a blend of -1 subtracts it.
        /// </summary>
        AdditiveNoScale
    }
}
