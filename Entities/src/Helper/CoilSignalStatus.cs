using System.ComponentModel;

namespace Entities.Helper
{
    /// <summary>
    /// NO_SIGNAL means the residual is near zero and SATURATED means it is large.
    /// </summary>
    public enum CoilSignalStatus
    {
        /// <summary>
        /// Receiving valid signal
        /// </summary>
        [Description("Normal")]
        NORMAL,
        /// <summary>
        /// Residual closing to 0
        /// </summary>
        [Description("No signal")]
        NO_SIGNAL,
        /// <summary>
        /// Residual large 
        /// </summary>
        [Description("Oversaturated")]
        SATURATED,
        /// <summary>
        /// Can't determine received signal direction flip due to bad signal quality
        /// </summary>
        [Description("Undecided")]
        FLIP_UNDECIDED
    }
}
