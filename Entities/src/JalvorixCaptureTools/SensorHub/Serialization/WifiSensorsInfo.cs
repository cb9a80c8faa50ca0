using System;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Hub reply relaying a smartglove message: the header and the 104 message bytes after it.
    /// </summary>
    public struct SmartgloveRelayResponse
    {
        public UInt32 header;
        public byte[] smartglove_msg;
    }

    /// <summary>
    /// Hub reply listing its sensors: the header and one record per sensor.
    /// </summary>
    public struct WifiSensorsInfo
    {
        public UInt32 header;
        public WifiSensorInfo[] sensor_info;
    }

    /// <summary>
    /// One 56-byte sensor record of a WifiSensorsInfo reply, fields in wire order: four single
    /// bytes, then 32-bit words (id_unique is four words, reserved one).
    /// </summary>
    public struct WifiSensorInfo
    {
        public byte addr;
        public byte isAnotherSensorConnected;
        public byte behaviour;
        public byte command;
        public UInt32 signature;
        public UInt32 version;
        public UInt32 boot_status;
        public UInt32 boot_version;
        public UInt32 is_Calibrated;
        public UInt32 epoch;
        public UInt32 calibrationID;
        public UInt32[] id_unique;
        public UInt32 sensor_setup_status;
        public UInt32 build_number;
        public UInt32[] reserved;
    }
}
