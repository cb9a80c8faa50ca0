/*
 * Picks one of three sensor hub frame deserializers by inspecting the raw bytes. It offers that
 * choice both through the generic data-serializer interface, for SensorHubFrame only, and through
 * the live-input deserializer interface. Each call tests for the legacy suit layout first, then
 * the newer suit layout, and treats anything else as a glove frame. Serialization and the
 * non-generic Deserialize always throw NotSupportedException.
 */
using System;
using System.Numerics;
using Entities.Helper;
using Entities.Persistence.Serializer;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;

namespace Entities.JalvorixCaptureTools.SensorHub.Serialization
{

    public class EmulatedSensorHubDataSerializer : IDataSerializer, ISensorHubFrameDeserializer, ILiveInputFrameDeserializer<SensorHubFrame>
    {

        /// <summary>
        /// Created once per serializer instance and reused for every call.
        /// </summary>
        SmartsuitProLegacyFrameDeserializer smartsuitProLegacyFrameDeserializer = new SmartsuitProLegacyFrameDeserializer();
        SmartsuitProFrameDeserializer smartsuitProFrameDeserializer = new SmartsuitProFrameDeserializer();
        SmartgloveFrameDeserializer smartgloveFrameDeserializer = new SmartgloveFrameDeserializer();
        public T Deserialize<T>(byte[] data) where T : class
        {
            // Requires an exact type match, so asking for a base or derived type throws.
            if (!typeof(T).Equals(typeof(SensorHubFrame)))
            {
                throw new Exception($"SensorHubDataSerializer can only deserialize SensorHubFrames but requested:{typeof(T)}");
            }

            // Routes to the same byte-based dispatch as DeserializeBytes.
            return DeserializeBytes(data) as T;
        }

        public object Deserialize(Type type, byte[] data)
        {
            throw new NotSupportedException("Deserialization only supports SensorHubFrame");
        }

        public byte[] Serialize<T>(T obj) where T : class
        {
            throw new NotSupportedException("Serialization not supported");
        }

        public byte[] Serialize(Type type, object obj)
        {
            throw new NotSupportedException("Serialization not supported");
        }

        /// <summary>
        /// Interface ISensorHubFrameDeserializer
        /// </summary>
        public SensorHubFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
        {
            ISensorHubFrameDeserializer frameDeserializer;
            
            // Order matters because the legacy test looks only at the first byte: a frame that
            // passes both tests is decoded as legacy.
            if (IsSmartsuitProLegacyFrame(data))
            {
                frameDeserializer = smartsuitProLegacyFrameDeserializer;
            }
            else if (IsSmartsuitProFrame(data))
            {
                frameDeserializer = smartsuitProFrameDeserializer;
            }
            else
            {
                frameDeserializer = smartgloveFrameDeserializer;
            }

            return frameDeserializer.DeserializeBytes(data, replaceTimeStamp);
        }

        /// <summary>
        /// Interface ISensorHubFrameDeserializer
        /// </summary>
        public void DeserializeBytesToBuffer(SensorHubFrame frame, byte[] data, float replaceTimeStamp = -1)
        {
            // Same dispatch as DeserializeBytes, but fills the caller's frame instead of returning
            // a new one.
            ISensorHubFrameDeserializer frameDeserializer;
            
            if (IsSmartsuitProLegacyFrame(data))
            {
                frameDeserializer = smartsuitProLegacyFrameDeserializer;
            }
            else if (IsSmartsuitProFrame(data))
            {
                frameDeserializer = smartsuitProFrameDeserializer;
            }
            else
            {
                frameDeserializer = smartgloveFrameDeserializer;
            }

            frameDeserializer.DeserializeBytesToBuffer(frame, data, replaceTimeStamp);
        }

        public static bool IsSmartsuitProLegacyFrame(Byte[] data)
        {
            // A first byte of 30 or more selects the legacy layout: 29 does not, 30 does.
            return data[0] >= 30;
        }

        public static bool IsSmartsuitProFrame(Byte[] data)
        {
            // Reads a uint32 from bytes 12–15 in machine byte order; the value 5 selects the newer
            // suit layout. Input shorter than 16 bytes makes BitConverter throw.
            return 5 == BitConverter.ToUInt32(data, 12);
        }
    }
}
