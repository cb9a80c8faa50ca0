using System.ComponentModel;

namespace Entities.Helper
{
    /// <summary>
    /// This is long-term bad; this is a projection of Runtime.CalibrationState, and will lead to problems
    /// when updating. Lets put new states here only and move the resulting state-switch into the coil pro node
    /// as soon as possible. When lifecycle management improves the state enum probably can be eradicated
    /// for a smother and better lifecycle :-/
    /// </summary>
    public enum CoilCalibrationState
    {
        /// <summary>
        /// Only OK allows calibration; every other value names the reason calibration is blocked.
        /// </summary>
        [Description("Coil Pro calibration allowed")]
        OK,
        [Description("No Coil Pro connected")]
        NO_COIL_CONNECTED,
        [Description("Too low Coil Pro signal quality")]
        RESIDUAL_TOO_HIGH,
        [Description("Too close to Coil Pro")]
        TOO_CLOSE,
        [Description("Too far away from Coil Pro")]
        TOO_FAR_AWAY,
        [Description("Oversaturated Coil Pro sensor")]
        SATURATED_EMF_SENSOR,
        /// <summary>
        /// Matches CoilSignalStatus.FLIP_UNDECIDED.
        /// </summary>
        [Description("Undecided Coil Pro orientation")]
        UNDECIDED_EMF_FLIP
    }
}
