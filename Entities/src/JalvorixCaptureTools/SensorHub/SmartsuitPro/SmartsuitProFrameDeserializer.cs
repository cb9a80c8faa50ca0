/*
 * Parses one local-mode Smartsuit Pro packet into a SensorHubFrame. A header with id 1, the
 * product ID, status words and a millisecond timestamp come first. Bytes 4–7 give the offset where
 * the 60-byte sensor records start, and MessageLength / 60 gives how many follow. Every frame gets
 * one placeholder per address in SensorByteAddrList, and each record with a known address fills
 * its slot and marks it populated. A body-model flag makes the parse throw, while a wrong header
 * id only logs and leaves the frame untouched.
 */
using System;
using System.Numerics;
using System.Text;
using Entities.Abstractions.Helper;
using Entities.Helper;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public class SmartsuitProFrameDeserializer : ISensorHubFrameDeserializer
    {
        private readonly ILogger _logger;

        public SmartsuitProFrameDeserializer()
        {
            _logger = Logger.GetLogger<SmartsuitProFrameDeserializer>();
        }

        public void DeserializeBytesToBuffer(SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1)
        {
            DeserializeBytesToFrame(frame, data, replaceTimeStamp);
        }

        /// <summary>
        /// If the header id is wrong, the new frame comes back unfilled rather than an exception
        /// being raised.
        /// </summary>
        public SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
        {
            SensorHubFrame f = new SensorHubFrame();
            DeserializeBytesToFrame(f, data, replaceTimeStamp);
            return f;
        }

        public static string GetUserProductID(byte[] data)
        {
            // Reads four ASCII bytes at offset 8 and trims NUL characters from both ends, so AB
            // followed by two zero bytes gives AB.
            return Encoding.ASCII.GetString(data, 8, 4).Trim('\0');
        }

        public void DeserializeBytesToFrame(SensorHubFrame hubFrame, byte[] data, float replaceTimeStamp = -1)
        {
            uint headerId = BitConverter.ToUInt32(data, 0);

            if (headerId != 1) // local mode
            {
                _logger.Error($"[{nameof(SmartsuitProFrameDeserializer)}] unexpected header id: {headerId}");
                return;
            }

            // pos is incremented before each read, so the reads below fall at offsets 12, 16, 20,
            // 24, 28 and 32.
            int pos = 8;

            hubFrame.headerId = headerId;
            hubFrame.UserProductID = GetUserProductID(data);

            hubFrame.EntitySubname = BitConverter.ToUInt32(data, pos += 4);
            hubFrame.WiFiApiVersion = BitConverter.ToUInt32(data, pos += 4);
            // The flag bits are read from data[16], the first byte of the word just read as
            // WiFiApiVersion.
            hubFrame.isUnicast = (data[pos] & 0x80) != 0;
            hubFrame.profileToggle = (data[pos] & 0x20) != 0;
            hubFrame.isUsingFuseData = (data[pos] & 0x08) != 0;
            bool isRunningBodyModel = (data[pos] & 0x10) != 0;

            if (isRunningBodyModel)
                throw new Exception("Suit is running body model. This is not supported.");

            hubFrame.HubStatus = BitConverter.ToUInt32(data, pos += 4);
            hubFrame.UdpMessageId = BitConverter.ToUInt32(data, pos += 4);
            hubFrame.MessageLength = BitConverter.ToUInt32(data, pos += 4);

            // Converts milliseconds to seconds: 12345 becomes 12.345 s.
            double roundedTimeStamp = 0.001 * BitConverter.ToUInt32(data, pos += 4);
            hubFrame.TimeStamp.SetSecondsDouble(roundedTimeStamp);

            // set some hardcoded values for smartsuit
            hubFrame.isSmartsuit = true;
            hubFrame.isSmartgloveRight = false;

            // Each record is 60 bytes: an id word, 13 floats and a status word. MessageLength 1140
            // gives 19 records, and any remainder is dropped.
            int sensorCount = (int)hubFrame.MessageLength / 60;
            // Minus 4 because every read below adds 4 first, so the first record's id word is read
            // exactly at the offset stored in bytes 4–7.
            pos = (int)BitConverter.ToUInt32(data, 4) - 4;

            // create first the full amount of sensors to the hub frame
            hubFrame.sensors = new SensorHubFrameMCU[SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length];

            for (int i = 0; i < SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length; i++)
            {
                hubFrame.sensors[i].frameIndex = i;
                hubFrame.sensors[i].addr = SmartsuitMCUSensorTypeHelper.SensorByteAddrList[i];
                hubFrame.sensors[i].isPopulatedByHubFrame = false;
            }

            // loop through the available sensor data and insert data to the placeholder structures
            for (int i = 0; i < sensorCount; i++)
            {
                // In the id word, the low byte is the address and the next three bytes are the
                // connected, behavior and command fields.
                uint value = BitConverter.ToUInt32(data, pos += 4);
                uint sensorIdByte = value & 0xff;

                int sensorByteAddrIndex = SmartsuitMCUSensorTypeHelper.GetIndexOfAddr((byte)sensorIdByte);

                if (sensorByteAddrIndex < 0 || sensorByteAddrIndex >= SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length)
                {
                    _logger.Error($"[{nameof(SmartsuitProFrameDeserializer)}] sensor index is out of bounds 0<='{sensorByteAddrIndex}'<{SmartsuitMCUSensorTypeHelper.SensorByteAddrList.Length}, unknown byte addr '{sensorIdByte}'");
                    // The id word is already consumed, so 56 more bytes skip the rest of this
                    // record.
                    pos += 56;
                    continue;
                }

                // A repeated address overwrites the earlier record's values in the same slot.
                hubFrame.sensors[sensorByteAddrIndex].isPopulatedByHubFrame = true;
                hubFrame.sensors[sensorByteAddrIndex].isAnotherSensorConnected = (byte)((value >> 8) & 0xff);
                hubFrame.sensors[sensorByteAddrIndex].behavior = (byte)((value >> 16) & 0xff);
                hubFrame.sensors[sensorByteAddrIndex].command = (byte)((value) >> 24);

                hubFrame.sensors[sensorByteAddrIndex].acceleration = new Vector3(
                    BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4));

                // The four floats arrive in the order w, x, y, z.
                hubFrame.sensors[sensorByteAddrIndex].quaternion = CreateQuaternionFromSensorHubValues(
                    BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4));

                hubFrame.sensors[sensorByteAddrIndex].gyro = new Vector3(
                    BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4));

                hubFrame.sensors[sensorByteAddrIndex].magnetometer = new Vector3(
                    BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4), BitConverter.ToSingle(data, pos += 4));

                hubFrame.sensors[sensorByteAddrIndex].Status = BitConverter.ToUInt32(data, pos += 4);
            }

            // A value of 0 or more overrides the packet time; the default -1 keeps it.
            if (replaceTimeStamp >= 0)
                hubFrame.TimeStamp.SetSeconds(replaceTimeStamp);
        }

        /// <summary>
        /// System.Numerics.Quaternion takes x, y, z, w, so w moves from first to last.
        /// </summary>
        private static Quaternion CreateQuaternionFromSensorHubValues(float w, float x, float y, float z)
        {
            return new Quaternion(x, y, z, w);
        }
    }
}
