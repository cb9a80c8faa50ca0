namespace Entities.Components
{
    /// <summary>
    /// This is the same types as in .FBX
    /// The sizes are all in Inches.
    /// </summary>
    public enum CameraSensorType
    {
        /// <summary>
        /// The sizes given below are in inches, so MM_8 is .315 inches wide, not millimetres.
        /// </summary>
        NONE = 0,
        /// <summary>
        /// .315
        /// </summary>
        MM_8 = 1,
        /// <summary>
        /// .276
        /// </summary>
        MM_8_SUPER = 2,
        /// <summary>
        /// .480
        /// </summary>
        MM_16 = 3,
        /// <summary>
        /// .493
        /// </summary>
        MM_16_SUPER = 4
    }
}
