/*
 * Decodes fixed-layout binary sensor hub responses into structs by moving a byte offset through
 * the buffer. Each method starts at offset 0, reads a 32-bit header, then reads the fields in
 * order through helpers that advance the offset by each field's size. Multi-byte values go through
 * BitConverter, so they are read in the machine's byte order. A buffer shorter than the layout
 * makes BitConverter or array indexing throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Entities;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    using size_t = System.UInt32;
    using uint32_t = System.UInt32;
    using uint16_t = System.UInt16;
    using uint8_t = System.Byte;
    using int8_t = System.SByte;


    /// <summary>
    /// A 32-bit header followed by a name marshalled as a fixed 100-byte array.
    /// </summary>
    public struct HubName
    {
        public uint32_t header;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 100)]
        public uint8_t[] name;

        /// <summary>
        /// Decodes the bytes up to the first zero as UTF-8. Example: 72, 117, 98, 0, ... gives
        /// "Hub"; a name with no zero byte decodes all 100 bytes.
        /// </summary>
        public string GetNameAsString()
        {
            var tempBytes = new List<byte>();
            foreach (var b in name)
            {
                if (b == 0) break;
                tempBytes.Add(b);
            }

            return Encoding.UTF8.GetString(tempBytes.ToArray());
        }
    }

    public static class CommandResponseDeserializer
    {
        /// <summary>
        /// Layout: header 4 bytes, uid 16 (offset 20), five versions 20 (offset 40), serial number
        /// 12 (offset 52), five floats 20 (offset 72), six uint32 fields 24 (offset 96), reserved
        /// 8. That is 104 bytes in total.
        /// </summary>
        public static HubInfo DeserializeBytesHubInfo(byte[] data)
        {
            int offset = 0;
            HubInfo hubInfo = new HubInfo();

            hubInfo.header = GetNextUInt32(data, ref offset);
            uint32_t[] uid = new uint32_t[4];

            for (int i = 0; i < uid.Length; i++)
            {
                uid[i] = GetNextUInt32(data, ref offset);
            }

            hubInfo.id_unique = uid;

            hubInfo.fw_version = GetNextUInt32(data, ref offset);
            hubInfo.bt_version = GetNextUInt32(data, ref offset);
            hubInfo.usb_api_version = GetNextUInt32(data, ref offset);
            hubInfo.wifi_api_version = GetNextUInt32(data, ref offset);
            hubInfo.bt_api_version = GetNextUInt32(data, ref offset);

            byte[] serialNumber = new byte[12];
            for (int i = 0; i < serialNumber.Length; i++)
            {
                // Indexes with i + offset directly and leaves the offset unchanged until after the
                // loop.
                serialNumber[i] = data[i + offset];
            }

            offset += serialNumber.Length;

            hubInfo.serial_number = serialNumber;

            hubInfo.latitude = GetNextFloat(data, ref offset);
            hubInfo.longitude = GetNextFloat(data, ref offset);
            hubInfo.earth_mag_field_x = GetNextFloat(data, ref offset);
            hubInfo.earth_mag_field_z = GetNextFloat(data, ref offset);
            hubInfo.gravity = GetNextFloat(data, ref offset);
            hubInfo.prod_assy = GetNextUInt32(data, ref offset);
            hubInfo.prod_board_id = GetNextUInt32(data, ref offset);
            hubInfo.prod_date = GetNextUInt32(data, ref offset);
            hubInfo.prod_epoch = GetNextUInt32(data, ref offset);
            hubInfo.build_epoch = GetNextUInt32(data, ref offset);
            hubInfo.features = GetNextUInt32(data, ref offset);
            var reserved = new uint32_t[2];
            for (int i = 0; i < reserved.Length; i++)
            {
                reserved[i] = GetNextUInt32(data, ref offset);
            }

            hubInfo.reserved = reserved;

            return hubInfo;
        }

        /// <summary>
        /// Layout: ten uint32 fields take 40 bytes, then SSID 32 bytes (offset 72), then PSK 32
        /// bytes, for 104 bytes in total.
        /// </summary>
        public static NetworkConfiguration DeserializeBytesNetworkConfiguration(byte[] data)
        {
            int offset = 0;
            NetworkConfiguration networkinfo = new NetworkConfiguration();

            networkinfo._HEADING = GetNextUInt32(data, ref offset);
            networkinfo._HUB_UNITY_ADDR = GetNextUInt32(data, ref offset);
            networkinfo._DHCP_MODE = GetNextUInt32(data, ref offset);
            networkinfo._CHANNEL_NO = GetNextUInt32(data, ref offset);
            networkinfo._SECURITY_TYPE = GetNextUInt32(data, ref offset);
            networkinfo._SERVER_IP = GetNextUInt32(data, ref offset);
            networkinfo._SERVER_PORT = GetNextUInt32(data, ref offset);
            networkinfo._DEVICE_IP = GetNextUInt32(data, ref offset);
            networkinfo._GATEWAY = GetNextUInt32(data, ref offset);
            networkinfo._RSI_BAND = GetNextUInt32(data, ref offset);

            byte[] SSID = new byte[32];
            for (int i = 0; i < SSID.Length; i++)
            {
                SSID[i] = data[i + offset];
            }

            offset += SSID.Length;

            networkinfo._SSID = SSID;
            byte[] PSK = new byte[32];

            for (int i = 0; i < PSK.Length; i++)
            {
                PSK[i] = data[i + offset];
            }

            offset += PSK.Length;

            networkinfo._PSK = PSK;

            return networkinfo;
        }

        public static SmartgloveRelayResponse DeserializeBytesSmartgloveRelayResponse(byte[] data)
        {
            int offset = 0;
            SmartgloveRelayResponse SmartgloveMsgResponse = new SmartgloveRelayResponse();

            SmartgloveMsgResponse.header = GetNextUInt32(data, ref offset);
            // Needs 108 bytes: a 4-byte header plus a 104-byte message. Nothing follows the
            // message, so the offset is not advanced past it.
            byte[] SmartgloveMsg = new byte[104];
            for (int i = 0; i < SmartgloveMsg.Length; i++)
            {
                SmartgloveMsg[i] = data[i + offset];
            }

            SmartgloveMsgResponse.smartglove_msg = SmartgloveMsg;

            return SmartgloveMsgResponse;
        }

        /// <summary>
        /// Header, channel and 24 reserved words, all uint32: 26 × 4 = 104 bytes.
        /// </summary>
        public static EMFChannel DeserializeBytesEMFChannel(byte[] data)
        {
            int offset = 0;
            EMFChannel channel = new EMFChannel();

            channel.header = GetNextUInt32(data, ref offset);
            channel.channel = GetNextUInt32(data, ref offset);
            uint32_t[] reserved = new uint32_t[24];

            for (int i = 0; i < reserved.Length; i++)
            {
                reserved[i] = GetNextUInt32(data, ref offset);
            }

            channel.reserved = reserved;

            return channel;
        }

        public static HubName DeserializeBytesHubName(byte[] data)
        {
            int offset = 0;

            HubName hubName = new HubName();

            hubName.header = GetNextUInt32(data, ref offset);
            var name = new uint8_t[100];

            for (int i = 0; i < name.Length; i++)
            {
                // Copying stops at the first zero and the remaining elements stay 0, so the array
                // is zero-padded. If no zero appears, all 100 bytes are read, which needs 104
                // bytes of input.
                if (data[i + offset] == 0)
                {
                    break;
                }

                name[i] = data[i + offset];
            }

            hubName.name = name;

            return hubName;
        }


        public static ReadActionMode DeserializeBytesReadActionMode(byte[] data)
        {
            int offset = 0;


            ReadActionMode readAM = new ReadActionMode();


            readAM.header = GetNextUInt32(data, ref offset);
            // A single byte right after the header, so the input must be at least 5 bytes long.
            readAM.isActionModeEnabled = data[offset];

            return readAM;
        }



        /// <summary>
        /// Each sensor record is 60 bytes: four bytes, seven uint32 fields (offset 32), a 16-byte
        /// uid (offset 48), two uint32 fields (offset 56) and one reserved word. The loop runs
        /// while bytes remain, so a 124-byte buffer yields 2 sensors. A trailing partial record
        /// makes a read throw.
        /// </summary>
        public static WifiSensorsInfo DeserializeBytesSensorsInfo(byte[] data)
        {
            int offset = 0;

            WifiSensorsInfo info = new WifiSensorsInfo();
            info.header = GetNextUInt32(data, ref offset);

            List<WifiSensorInfo> sensorInfos = new List<WifiSensorInfo>();

            int numSensors = 0;

            while (offset < data.Length)
            {
                numSensors++;

                WifiSensorInfo tempInfo = new WifiSensorInfo();
                tempInfo.addr = GetNextUInt8(data, ref offset);
                tempInfo.isAnotherSensorConnected = GetNextUInt8(data, ref offset);
                tempInfo.behaviour = GetNextUInt8(data, ref offset);
                tempInfo.command = GetNextUInt8(data, ref offset);
                tempInfo.signature = GetNextUInt32(data, ref offset);
                tempInfo.version = GetNextUInt32(data, ref offset);
                tempInfo.boot_status = GetNextUInt32(data, ref offset);
                tempInfo.boot_version = GetNextUInt32(data, ref offset);
                tempInfo.is_Calibrated = GetNextUInt32(data, ref offset);
                tempInfo.epoch = GetNextUInt32(data, ref offset);
                tempInfo.calibrationID = GetNextUInt32(data, ref offset);
                uint32_t[] uids = new uint32_t[4];
                for (int i = 0; i < uids.Length; i++)
                {
                    uids[i] = GetNextUInt32(data, ref offset);
                }

                tempInfo.id_unique = uids;
                tempInfo.sensor_setup_status = GetNextUInt32(data, ref offset);
                tempInfo.build_number = GetNextUInt32(data, ref offset);
                var reserved = new uint32_t[1];
                for (int i = 0; i < reserved.Length; i++)
                {
                    reserved[i] = GetNextUInt32(data, ref offset);
                }

                tempInfo.reserved = reserved;

                sensorInfos.Add(tempInfo);
            }

            info.sensor_info = sensorInfos.ToArray();

            return info;
        }

        #region DataRetrieveHelperFunctions

        private static uint8_t GetNextUInt8(byte[] data, ref int offset)
        {
            // Reads one byte and advances by 1.
            uint8_t value = data[offset];
            offset += 1;

            return value;
        }

        private static uint32_t GetNextUInt32(byte[] data, ref int offset)
        {
            // Reads 4 bytes in machine byte order and advances by 4; throws if fewer than 4 bytes
            // remain.
            uint32_t value = BitConverter.ToUInt32(data, offset);
            offset += 4;

            return value;
        }

        private static float GetNextFloat(byte[] data, ref int offset)
        {
            float value = BitConverter.ToSingle(data, offset);
            offset += 4;

            return value;
        }

        #endregion
    }
}
