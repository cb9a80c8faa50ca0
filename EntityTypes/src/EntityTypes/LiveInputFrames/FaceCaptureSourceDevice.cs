namespace EntityTypes.LiveInputFrames
{
    /// <summary>
    /// Source device of the face capture data.
    /// </summary>
    public enum FaceCaptureSourceDevice
    {
        /// <summary>Default source device when not specified.</summary>
        GENERIC = 0,

        /// <summary>Source device is face capture data from iOS devices.</summary>
        iPhone = 1,

        /// <summary>Source device is face capture data from Android devices.</summary>
        Android = 2,

        /// <summary>Face capture from a webcam.</summary>
        WEBCAM = 3,

        /// <summary>Face capture data from a file the user added.</summary>
        USER_ADDED_FILE = 4,

        /// <summary>Face capture data recorded on the device after a start-recording request.</summary>
        START_RECORDING = 5,
    }
}
