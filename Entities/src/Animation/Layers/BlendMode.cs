namespace Entities.Animation.Layers
{
    /// <summary>
    /// Defines how the value of the animation track relates to the baked value.
    /// </summary>
    public enum BlendMode
    {
        /// <summary>
        /// The track is always evaluated from the read channel, baked value is replaced.
        /// </summary>
        Replace,

        /// <summary>
        /// The baked value is added to the track, and the sum written onto the track.
        /// </summary>
        Additive,

        /// <summary>
        /// The track is always evaluated from the read channel, and overwrites the baked value.
        /// </summary>
        Blend
    }
}
