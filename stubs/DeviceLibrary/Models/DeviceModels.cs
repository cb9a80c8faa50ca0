// Stand-in for the device SDK's data and enums (the SDK is not in this repository): plain data with
// the members the Studio runtime uses.
using System;
using System.Collections.Generic;
using System.Net;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.Models
{
    public enum DeviceStatus
    {
        UNKNOWN,
        INITIALIZING,
        DORMANT,
        READY_TO_RECEIVE_SENSOR_DATA,
        UPDATING_COMPONENT,
        UPDATING_COMPONENT_READY_TO_REBOOT,
    }

    public enum DeviceError
    {
    }

    public class FirmwareVersion
    {
        public FirmwareVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }

        public override string ToString() => $"{Major}.{Minor}.{Patch}";
    }

    /// <summary>The sensor data a device reports over its COM link.</summary>
    public class ComSensorData
    {
    }

    /// <summary>The sensors a device reports over Wi-Fi.</summary>
    public class SensorWifiData
    {
        public IReadOnlyList<IMCUSensorData> Sensors { get; set; }
    }

    public enum DhcpMode
    {
        DHCP_CLIENT_ENABLED,
        DHCP_CLIENT_DISABLED,
    }

    public enum RsiBandType
    {
        BAND_UNKNOWN,
        BAND_2_4GHZ,
        BAND_5GHZ,
    }

    public enum SecurityType
    {
        WPA2_PSK,
    }

    public interface IWifiNetworkData
    {
        RsiBandType RsiBand { get; }
        SecurityType SecurityType { get; }
    }

    public class WifiNetworkData : IWifiNetworkData
    {
        public WifiNetworkData(string ssid, RsiBandType rsiBand, SecurityType securityType)
        {
            SSID = ssid;
            RsiBand = rsiBand;
            SecurityType = securityType;
        }

        public string SSID { get; }
        public RsiBandType RsiBand { get; }
        public SecurityType SecurityType { get; }
    }

    /// <summary>A Wi-Fi network a device found in a scan.</summary>
    public class WifiScanData : WifiNetworkData
    {
        public WifiScanData(string ssid, RsiBandType rsiBand, SecurityType securityType) : base(ssid, rsiBand, securityType)
        {
        }
    }

    /// <summary>The Wi-Fi settings written to a device: the network to join and where to send its data.</summary>
    public struct NetworkConfiguration
    {
        public string SSID { get; set; }
        public string Password { get; set; }
        public RsiBandType RsiBand { get; set; }
        public SecurityType SecurityType { get; set; }
        public DhcpMode DhcpMode { get; set; }
        public IPAddress DeviceIp { get; set; }
        public IPAddress GatewayIp { get; set; }
        public IPAddress ReceiverIp { get; set; }
        public int ReceiverPort { get; set; }

        public override string ToString() =>
            $"SSID {SSID}, {RsiBand}, {SecurityType}, {DhcpMode}, device {DeviceIp}, gateway {GatewayIp}, receiver {ReceiverIp}:{ReceiverPort}";
    }

    public class IntegratedSmartgloveSetArgs : EventArgs
    {
        public IntegratedSmartgloveSetArgs(DeviceLibrary.Interfaces.IIntegratedSmartgloveDevice device, bool isRight)
        {
            Device = device;
            IsRight = isRight;
        }

        /// <summary>The glove now on that side; null when it was removed.</summary>
        public DeviceLibrary.Interfaces.IIntegratedSmartgloveDevice Device { get; }

        public bool IsRight { get; }
    }
}

namespace DeviceLibrary.Models.DTO
{
    /// <summary>A firmware as the firmware service lists it.</summary>
    public class CloudFirmware
    {
        public Guid DeviceId { get; set; }

        /// <summary>The device ids this firmware is for.</summary>
        public List<string> DeviceVersions { get; set; } = new List<string>();

        public string FirmwareVersion { get; set; }
        public string BinaryUrl { get; set; }

        /// <summary>MD5 of the firmware file, lowercase hex.</summary>
        public string BinaryChecksum { get; set; }
    }

    public enum ReleaseType
    {
    }
}
