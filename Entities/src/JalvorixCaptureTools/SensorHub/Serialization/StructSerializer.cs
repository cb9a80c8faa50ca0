/*
 * Declares plain field structs for hub information, an EMF channel, network configuration and an
 * action mode read, built from 32-bit unsigned words, floats and byte arrays.
 */
using System;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    public struct HubInfo
    {
        public UInt32 header;
        /// <summary>
        /// Array fields carry no fixed size in these structs, so whatever fills them has to
        /// allocate each array at the length its record needs.
        /// </summary>
        public UInt32[] id_unique;
        public UInt32 fw_version;
        public UInt32 bt_version;

        public UInt32 usb_api_version;
        public UInt32 wifi_api_version;
        public UInt32 bt_api_version;

        public byte[] serial_number;
        public float latitude;

        public float longitude;

        public float earth_mag_field_x;
        public float earth_mag_field_z;
        public float gravity;

        public UInt32 prod_assy;
        public UInt32 prod_board_id;

        public UInt32 prod_date;

        public UInt32 prod_epoch;

        public UInt32 build_epoch;

        public UInt32 features;

        public UInt32[] reserved;
    }

    public struct EMFChannel
    {
        public UInt32 header;
        public UInt32 channel;
        public UInt32[] reserved;
    }

    public struct NetworkConfiguration
    {
        /// <summary>
        /// Addresses, ports and modes are all held as 32-bit unsigned words, while the SSID and PSK
        /// are kept as raw byte arrays.
        /// </summary>
        public UInt32 _HEADING;
        public UInt32 _HUB_UNITY_ADDR;
        public UInt32 _DHCP_MODE;
        public UInt32 _CHANNEL_NO;
        public UInt32 _SECURITY_TYPE;
        public UInt32 _SERVER_IP;
        public UInt32 _SERVER_PORT;
        public UInt32 _DEVICE_IP;
        public UInt32 _GATEWAY;
        public UInt32 _RSI_BAND;
        public byte[] _SSID;
        public byte[] _PSK;
    }

    public struct ReadActionMode
    {
        public UInt32 header;
        /// <summary>
        /// The action mode flag is a single byte, not a bool, so any nonzero byte has to be read as
        /// enabled or checked against a specific value by the reader.
        /// </summary>
        public byte isActionModeEnabled;
    }
}
