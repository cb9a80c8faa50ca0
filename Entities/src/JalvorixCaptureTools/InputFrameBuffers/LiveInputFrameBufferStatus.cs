namespace Entities.JalvorixCaptureTools.InputFrameBuffers
{
    /// <summary>
    /// Describes the state of the input data at the time when its invoked
    /// </summary>
    public enum LiveInputFrameBufferStatus
    {
        /// <summary>
        /// MISSING_DEFINITION_FRAME is returned when recording is attempted before any definition
        /// frame has arrived.
        /// </summary>
        OK = 0,
        UNKNOWN_ERROR = 1,
        NO_FRAMES = 2,
        MISSING_DEFINITION_FRAME = 3   //used when there is an attempt to record recording frames without any definition frame
    }
}
