using System;
using System.Text;
using Entities.Helper;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{
    /// <summary>
    /// Writes a hub frame into the fixed 1144-byte legacy layout: a 4-byte prefix followed by 60
    /// bytes per sensor. 4 + 19 × 60 = 1144, so at most 19 sensors fit.
    /// </summary>
    public static class SmartsuitProLegacyFrameSerialization
    {
        /// <summary>
        /// Legacy format structure for sensor hubs: Serializes hubFrame to legacy buffer
        /// </summary>
        public static byte[] Convert(SensorHubFrame hubFrame, string replaceProductID = null)
        {
            // Start serializer
            // First 3 bytes are always the User Product ID
            // Byte 4 default 0
            // Byte 4 bit No. 7: Set to one if unicast
            // Byte 4 bit No. 5: Profile toggle state
            // Byte 4 bit No. 3: Use fuse data (sync with gravity, mag, and lat/long)
            // Then 60 bytes per sensor
            var data = new byte[1144];

            // User Product ID
            var productIDBytes = Encoding.ASCII.GetBytes(String.IsNullOrEmpty(replaceProductID) ? hubFrame.UserProductID : replaceProductID);
            // Only the first 3 ASCII bytes of the product ID are used. Shorter IDs leave the
            // remaining bytes zero.
            for (int i = 0; i < 3 && i < productIDBytes.Length; i++)
            {
                data[i] = productIDBytes[i];
            }

            // Second part of the first 4 bytes
            data[3] = 0x00;

            // Unicast
            if (hubFrame.isUnicast)
            {
                PackHelper.SetBitValue(ref data[3], 7);
            }

            // Profile Toggle
            if (hubFrame.profileToggle)
            {
                PackHelper.SetBitValue(ref data[3], 5);
            }

            // Fuse Data
            if (hubFrame.isUsingFuseData)
            {
                PackHelper.SetBitValue(ref data[3], 3);
            }

            // Fill Time pseudo just with seconds
            uint WIFI_TIME_EPOCH = (uint)(hubFrame.TimeStamp.GetSeconds() * 1000000.0f);
            // When a sensor has no timestamp of its own, the frame time in microseconds is used
            // instead. For example, 1.5 s becomes 1500000. The conversion goes through float, so
            // precision is lost on large times.
            int currByte = 4;
            // Each sensor takes 4 flag bytes, 13 floats and 1 uint, 60 bytes in total. A
            // sensorCount above 19 overruns the buffer and throws.
            for (int i = 0; i < hubFrame.sensorCount; i++)
            {
                ref var s = ref hubFrame.sensors[i];

                // Port, connection state, Behavior, New signal flag
                data[currByte] = s.addr;
                data[currByte + 1] = s.isAnotherSensorConnected;
                data[currByte + 2] = s.behavior;
                data[currByte + 3] = s.command;
                currByte += 4;

                // Acceleration X
                BitConverter.GetBytes(s.acceleration.X).CopyTo(data, currByte);
                currByte += 4;

                // Acceleration Y
                BitConverter.GetBytes(s.acceleration.Y).CopyTo(data, currByte);
                currByte += 4;

                // Acceleration Z
                BitConverter.GetBytes(s.acceleration.Z).CopyTo(data, currByte);
                currByte += 4;

                // Quaternion W
                BitConverter.GetBytes(s.quaternion.W).CopyTo(data, currByte);
                currByte += 4;

                // Quaternion X
                BitConverter.GetBytes(s.quaternion.X).CopyTo(data, currByte);
                currByte += 4;

                // Quaternion Y
                BitConverter.GetBytes(s.quaternion.Y).CopyTo(data, currByte);
                currByte += 4;

                // Quaternion Z
                BitConverter.GetBytes(s.quaternion.Z).CopyTo(data, currByte);
                currByte += 4;

                // Gyro X
                BitConverter.GetBytes(s.gyro.X).CopyTo(data, currByte);
                currByte += 4;

                // Gyro Y
                BitConverter.GetBytes(s.gyro.Y).CopyTo(data, currByte);
                currByte += 4;

                // Gyro Z
                BitConverter.GetBytes(s.gyro.Z).CopyTo(data, currByte);
                currByte += 4;

                // Magnetometer X
                BitConverter.GetBytes(s.magnetometer.X).CopyTo(data, currByte);
                currByte += 4;

                // Magnetometer Y
                BitConverter.GetBytes(s.magnetometer.Y).CopyTo(data, currByte);
                currByte += 4;

                // Magnetometer Z
                BitConverter.GetBytes(s.magnetometer.Z).CopyTo(data, currByte);
                currByte += 4;

                BitConverter.GetBytes(s.microseconds == 0 ? WIFI_TIME_EPOCH : s.microseconds).CopyTo(data, currByte);

                currByte += 4;
            }

            return data;
        }


    }
}
