namespace EntityTypes.Tools
{
    /// <summary>
    /// The three hand poses a Smartglove calibration captures; the value is the slot the captured
    /// pose is stored in, so it stays within 0 to 2.
    /// </summary>
    public enum SmartglovesCalibrationPose
    {
        First = 0,
        Second = 1,
        Third = 2,
    }
}
