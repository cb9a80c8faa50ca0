/*
 * Decodes a smart glove UDP packet into a SensorHubFrame. The packet has a 36-byte header holding
 * ids, versions, status, message length and a millisecond timestamp, followed by 60-byte sensor
 * records that start at the offset stored in bytes 4–7. DeserializeBytes allocates a new frame and
 * DeserializeBytesToBuffer fills a frame supplied by the caller, and both hand the work to
 * DeserializeBytesToFrame. A rejected packet is logged and the method returns early without
 * touching the frame. The static helpers read the product id and the status bit straight from raw
 * bytes, so they work without a full decode.
 */
using System;
using System.Numerics;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using EntityTypes.LiveInputFrames;
using Jalvorix.Configuration;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
    /// <summary>
    /// Class has to be non-static, because it will be loaded dynamically
    /// </summary>
    public class SmartgloveFrameDeserializer : ISensorHubFrameDeserializer, ILiveInputFrameDeserializer<SensorHubFrame>
    {
        /// <summary>
        /// Created once per instance in the constructor and used only to report rejected packets.
        /// </summary>
        private readonly ILogger _logger;

        public SmartgloveFrameDeserializer()
        {
            _logger = Abstractions.Helper.Logger.GetLogger<SmartgloveFrameDeserializer>();
        }

        /// <summary>
        /// Fills the frame the caller passes in, in place, instead of allocating a new one.
        /// </summary>
        public void DeserializeBytesToBuffer(SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1)
        {
            DeserializeBytesToFrame(frame, data, replaceTimeStamp);
        }
        
        /// <summary>
        /// Allocates a fresh frame each call; if the packet is rejected, the returned frame keeps
        /// its default field values.
        /// </summary>
        public SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
        {
            var frame = new SensorHubFrame();
            DeserializeBytesToFrame(frame, data, replaceTimeStamp);
            return frame;
        }

        /// <summary>
        /// Reads the four ASCII bytes at offsets 8–11 and trims NUL padding from both ends, so a
        /// three-character id followed by one zero byte comes back as three characters.
        /// </summary>
        public static string GetUserProductID(byte[] data)
        {
            return System.Text.Encoding.ASCII.GetString(data, 8, 4).Trim('\0');
        }

        /// <summary>
        /// Tests bit 0 of the status word at offset 20; the masked value can only be 0 or 1, so the
        /// result is true exactly when the bit is clear.
        /// </summary>
        public static bool IsRight(byte[] data)
        {
            var status = BitConverter.ToUInt32(data, 20);
            return (status & (1U << 0)) != 1; // InvertGlove
        }
        
        public void DeserializeBytesToFrame(SensorHubFrame hubFrame, byte[] data, float replaceTimeStamp = -1)
        {            
            // The 36-byte minimum covers the fixed header read below at offsets 0–35; null or
            // shorter input is logged and ignored.
            if (data == null || data.Length < 36)
            {
                _logger.Error($"[SmartgloveFrameDeserializer] packet too short: {data?.Length ?? 0} bytes");
                return;
            }
            uint HeaderId = BitConverter.ToUInt32(data, 0); // 4 bytes
            if (HeaderId != 0x01)
            {
                _logger.Error($"[SmartgloveFrameDeserializer] unexpected header id: {HeaderId}");
                return;
            }
            string user_product_id = GetUserProductID(data); //8-12
            uint EntitySubname = BitConverter.ToUInt32(data, 12); // 4 bytes
            uint WiFiApiVersion = BitConverter.ToUInt32(data, 16); // 4 bytes
            uint HubStatus = BitConverter.ToUInt32(data, 20); // 4 bytes
            uint UdpMessageId = BitConverter.ToUInt32(data, 24); // 4 bytes UDP Packet ID
            uint MessageLength = BitConverter.ToUInt32(data, 28); // 4 bytes
            uint TimeStampMs = BitConverter.ToUInt32(data, 32); // 4 bytes
            // Only whole 60-byte records count. A MessageLength of 130 gives 120 bytes, which is
            // two sensors, so with an offset of 36 the packet must be at least 156 bytes long to
            // pass this check.
            long sensorDataOffset = BitConverter.ToUInt32(data, 4);
            long sensorDataLength = (long)(MessageLength / 60) * 60;
            if (sensorDataOffset + sensorDataLength > data.Length)
            {
                _logger.Error($"[SmartgloveFrameDeserializer] sensor data (offset {sensorDataOffset}, length {MessageLength}) exceeds packet size {data.Length}");
                return;
            }
            int i = 36;
            hubFrame.headerId = HeaderId;
            hubFrame.UserProductID = user_product_id;
            hubFrame.EntitySubname = EntitySubname;
            hubFrame.WiFiApiVersion = WiFiApiVersion;
            hubFrame.HubStatus = HubStatus;
            hubFrame.UdpMessageId = UdpMessageId;
            hubFrame.MessageLength = MessageLength;
            // The device timestamp is in milliseconds, so 1500 becomes 1.5 seconds.
            hubFrame.TimeStamp.SetSecondsDouble(0.001 * TimeStampMs);
            hubFrame.isSmartsuit = false;
            hubFrame.isSmartgloveRight = IsRight(data);
            var sensorCount = (int)MessageLength / 60; // 60 bytes per sensor
            // Starts four bytes before the sensor block because every read below adds 4 to i
            // before reading, so the first read lands exactly on the offset.
            i = (int)BitConverter.ToUInt32(data, 4) - 4;// sensor data offset, 4 bytes, offset 4
            hubFrame.sensors = new SensorHubFrameMCU[sensorCount];
            for (var si = 0; si < sensorCount; si++)
            {
                // Each record is fifteen 4-byte fields (flags, 3 acceleration, 4 quaternion, 3
                // gyro, 3 position, status), which makes 60 bytes. That is why sensorCount divides
                // by 60, and why i ends each iteration 56 bytes past the record start, ready for
                // the next +4.
                var addressAndFlags = BitConverter.ToUInt32(data, i = i+4); // 4 bytes
                // Smart gloves can send a different frame, that are used for calibration
                // byte 0: sensor address, byte 1: has second sensor, byte 2, 3 is used only in smart gloves
                hubFrame.sensors[si].isPopulatedByHubFrame = true;
                hubFrame.sensors[si].addr =  (byte)((addressAndFlags >> 0) & 0xFF); // 1 byte
                hubFrame.sensors[si].isAnotherSensorConnected =  (byte)((addressAndFlags >> 8) & 0xFF); // 1 byte
                hubFrame.sensors[si].behavior =  (byte)((addressAndFlags >> 16) & 0xFF); // 1 byte
                hubFrame.sensors[si].command =  (byte)((addressAndFlags >> 24) & 0xFF); // 1 byte
                hubFrame.sensors[si].acceleration = new Vector3(
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4) // 4 bytes IMU coordinate system
                    );
                hubFrame.sensors[si].quaternion = CreateQuaternionFromSensorHubValues(
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4) // 4 bytes
                    );
                hubFrame.sensors[si].gyro = new Vector3(
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4) // 4 bytes
                    );
                hubFrame.sensors[si].position = new Vector3(
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4), // 4 bytes
                    BitConverter.ToSingle(data, i = i+4) // 4 bytes
                    );
                hubFrame.sensors[si].Status = BitConverter.ToUInt32(data, i = i+4); // 4 bytes
            }
            // A non-negative replaceTimeStamp overrides the device time after decoding; the
            // default of -1 keeps the packet's own timestamp.
            if (replaceTimeStamp >= 0)
            {
                hubFrame.TimeStamp.SetSeconds(replaceTimeStamp);
            }
        }
        
        /// <summary>
        /// The wire order is w, x, y, z, and this reorders the values into the x, y, z, w order of
        /// the System.Numerics Quaternion constructor.
        /// </summary>
        private static Quaternion CreateQuaternionFromSensorHubValues(float w, float x, float y, float z)
        {
            return new Quaternion(x, y, z, w);
        }
    }
}
