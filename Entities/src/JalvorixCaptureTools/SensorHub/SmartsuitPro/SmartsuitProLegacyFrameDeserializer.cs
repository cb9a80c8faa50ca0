/*
 * Parses the older Smartsuit Pro packet format into a SensorHubFrame. Bytes 0–2 hold an ASCII
 * product ID and byte 3 holds the flag bits. From byte 4 onward come 60-byte sensor records,
 * counted from the array length. As in the newer format, every frame gets one placeholder per
 * address in SensorByteAddrList and known records fill their slots. Here, though, each record ends
 * in a microsecond counter instead of a status word, and the frame time comes from that counter.
 * Body-model data throws before the frame is changed.
 */
using Entities.Abstractions.Helper;
using Entities.Helper;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Serilog;
using System;
using System.Numerics;
using System.Text;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public class SmartsuitProLegacyFrameDeserializer : ISensorHubFrameDeserializer
    {
        private readonly ILogger _logger;

        public SmartsuitProLegacyFrameDeserializer()
        {
            _logger = Logger.GetLogger<SmartsuitProLegacyFrameDeserializer>();
        }

        public void DeserializeBytesToBuffer(SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1)
        {
            DeserializeBytesToFrame(frame, data, replaceTimeStamp);
        }

        public SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
        {
            SensorHubFrame f = new SensorHubFrame();
            DeserializeBytesToFrame(f, data, replaceTimeStamp);
            return f;
        }

        public static string GetUserProductID(byte[] data)
        {
            // Exactly three bytes, not trimmed, unlike the four-byte field of the newer format.
            return Encoding.ASCII.GetString(data, 0, 3);
        }

        public void DeserializeBytesToFrame(SensorHubFrame hubFrame, byte[] data, float replaceTimeStamp = -1)
        {
            string userProductID = GetUserProductID(data);

            if (IsDataASuitRunningBodyModel(data))
                throw new Exception("Suit is running body model. This is not supported.");

            int pos = 4;
            // There is no length field: a 1144-byte packet gives (1144 - 4) / 60 = 19 records, and
            // a partial trailing record is ignored.
            int sensorCount = (data.Length - pos) / 60;

            hubFrame.UserProductID = userProductID;
            hubFrame.sensors = new SensorHubFrameMCU[SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length];

            // The flags come from byte 3, the same byte that IsDataASuitRunningBodyModel tests.
            hubFrame.isUnicast = PackHelper.IsBitValueSet(data[3], 7);
            hubFrame.profileToggle = PackHelper.IsBitValueSet(data[3], 5);
            hubFrame.isUsingFuseData = PackHelper.IsBitValueSet(data[3], 3);

            /*
             * since startup, the suit will send timestamps that are increasing from 0.
             * Also, if time was given to us we could replace it with greater accuracy.
             * Initializing each received SensorHubFrame timestamp to 0 and possible replace it with the given value.
             */
            hubFrame.TimeStamp = TimeLong.zero;

            // set some hardcoded values for smartsuit
            hubFrame.isSmartsuit = true;

            /*
             * set information about the codes and make them de-populated.
             */
            for (int i = 0; i < SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length; i++)
            {
                hubFrame.sensors[i].frameIndex = i;
                hubFrame.sensors[i].addr = SmartsuitMCUSensorTypeHelper.SensorByteAddrList[i];
                hubFrame.sensors[i].isPopulatedByHubFrame = false;
            }

            /*
             * loop through the valid amount of sensor codes, deserialize the data in and populate. Update the populated state.
             */
            for (int i = 0; i < sensorCount; i++)
            {
                // Reads the id word without advancing pos; DeserializeMCUData reads it again and
                // moves pos past the whole record.
                byte sensorIdByte = (byte)(BitConverter.ToUInt32(data, pos) & 0xff);
                int sensorByteAddrIndex = SmartsuitMCUSensorTypeHelper.GetIndexOfAddr(sensorIdByte);

                if (sensorByteAddrIndex < 0 || sensorByteAddrIndex >= SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length)
                {
                    _logger.Error($"[{nameof(SmartsuitProLegacyFrameDeserializer)}] sensor index is out of bounds 0<='{sensorByteAddrIndex}'<{SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length}, unknown byte addr '{sensorIdByte}'");
                    // pos has not moved for this record, so the full 60 bytes are skipped.
                    pos += 60;
                    continue;
                }

                hubFrame.sensors[sensorByteAddrIndex].isPopulatedByHubFrame = true;

                // Advances pos by exactly 60 through the ref parameter.
                DeserializeMCUData(ref hubFrame.sensors[sensorByteAddrIndex], data, ref pos);
            }

            /*
             * with non better estimate use the first found sensor microsecond as SensorHubFrame timestamp in seconds.
             */
            if (sensorCount > 0)
                hubFrame.TimeStamp.SetSeconds(hubFrame.sensors[0].microseconds / 1e6f);

            // Any value of 0 or more replaces the counter-based time; the default -1 keeps it.
            if (replaceTimeStamp >= 0)
                hubFrame.TimeStamp = new TimeLong(replaceTimeStamp);
        }

        /// <summary>
        /// Each test checks the array length first, so short arrays skip it instead of reading past
        /// the end.
        /// </summary>
        private bool IsDataASuitRunningBodyModel(byte[] data)
        {
            if (data.Length >= 4 && (data[3] & 0x10) != 0)
                return true;

            // Tests the first record's address byte. No known address is above 131, so 160 or more
            // is taken as body-model data.
            if (data.Length >= 8 && (BitConverter.ToUInt32(data, 4) & 0xff) >= 160)
                return true;

            return false;
        }

        /// <summary>
        /// The record layout is the id word, acceleration, the quaternion as w, x, y, z, gyro,
        /// magnetometer, then microseconds: 15 words of 4 bytes each. Components are written
        /// straight into the slot's vectors, so the w-first order needs no reordering here.
        /// </summary>
        private void DeserializeMCUData(ref SensorHubFrameMCU sensor, byte[] data, ref int offset)
        {
            uint id = BitConverter.ToUInt32(data, offset);
            offset += 4;

            // These are the same id-word fields as in the newer format. The address byte is not
            // stored again because the slot already holds it.
            sensor.isAnotherSensorConnected = (byte)((id >> 8) & 0xff);
            sensor.behavior = (byte)((id >> 16) & 0xff);
            sensor.command = (byte)((id) >> 24);

            sensor.acceleration.X = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.acceleration.Y = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.acceleration.Z = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.quaternion.W = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.quaternion.X = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.quaternion.Y = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.quaternion.Z = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.gyro.X = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.gyro.Y = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.gyro.Z = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.magnetometer.X = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.magnetometer.Y = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.magnetometer.Z = BitConverter.ToSingle(data, offset);
            offset += 4;

            sensor.microseconds = BitConverter.ToUInt32(data, offset);
            offset += 4;
        }

        /// <summary>
        /// Copies the UTF-8 bytes of suitName over the start of data in place. Only that many bytes
        /// are written, so a name shorter than three bytes leaves the rest of the old ID, and a
        /// longer one continues into byte 3 and beyond.
        /// </summary>
        public static void ChangeSuitName(ref byte[] data, string suitName)
        {
            var suitNameBytes = Encoding.UTF8.GetBytes(suitName);

            for (int i = 0; i < suitNameBytes.Length; i++)
                data[i] = suitNameBytes[i];
        }
    }
}
