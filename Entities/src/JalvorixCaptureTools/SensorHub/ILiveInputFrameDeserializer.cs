/*
 * Declares turning bytes into a new live input frame or filling an existing frame;
 * replaceTimeStamp defaults to -1.
 */
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.SensorHub
{
    public interface ILiveInputFrameDeserializer<T> where T : BaseLiveInputFrame
    {
        T DeserializeBytes(byte[] data, float replaceTimeStamp = -1);
        void DeserializeBytesToBuffer(T frame, byte[] data, float replaceTimeStamp = -1);
    }
}
