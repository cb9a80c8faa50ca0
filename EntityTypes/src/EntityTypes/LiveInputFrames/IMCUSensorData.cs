namespace EntityTypes.LiveInputFrames
{
    /// <summary>Interface for classes that return IMU sensor data.</summary>
    public interface IMCUSensorData
    {
        /// <summary>
        /// Interface for reading per-sensor status; the address is a single byte.
        /// </summary>
        byte GetAddress();

        string GetHex();

        bool IsOffline();

        bool GetMagnetometerDisabled();

        bool GetEmfSaturated();

        bool GetGyroscopeSaturated();

        bool GetAccelerometerSaturated();

        /// <summary>
        /// The one numeric reading; all other status members are boolean flags.
        /// </summary>
        float GetEmfResidual();
    }
}
