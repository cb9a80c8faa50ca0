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
        FACE_CAPTURE_IOS = 1,

        /// <summary>Source device is face capture data from Android devices.</summary>
        FACE_CAPTURE_ANDROID = 2,
    }
}
