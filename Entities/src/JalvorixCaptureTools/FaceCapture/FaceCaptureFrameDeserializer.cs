/*
 * Decodes MessagePack bytes into face frames, either as a new frame or by copying the decoded
 * values into a frame the caller already holds. Both paths can optionally overwrite the timestamp
 * afterwards.
 */
using Entities.Persistence.Serializer;
using Entities.JalvorixCaptureTools.SensorHub;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.FaceCapture
{
    /// <summary>
    /// Deserializer for MessagePack encoded face capture frames
    /// </summary>
    public class FaceCaptureFrameDeserializer : ILiveInputFrameDeserializer<FaceFrame>
    {
        public FaceFrame DeserializeBytes(byte[] data, float replaceTimeStamp = -1)
        {
            var frame = new MessagePackDataSerializer().Deserialize<FaceFrame>(data);
            // A negative value, including the default -1, keeps the decoded timestamp; zero or
            // more replaces it.
            if (replaceTimeStamp >= 0) frame.TimeStamp = new TimeLong(replaceTimeStamp);
            return frame;
        }

        public void DeserializeBytesToBuffer(FaceFrame frame, byte[] data, float replaceTimeStamp = -1)
        {
            var decoded = new MessagePackDataSerializer().Deserialize<FaceFrame>(data);
            // The decoded object is temporary; its values are copied so the caller keeps its own
            // instance.
            frame.CopyFrom(decoded);
            if (replaceTimeStamp >= 0) frame.TimeStamp = new TimeLong(replaceTimeStamp);
        }
    }
}
