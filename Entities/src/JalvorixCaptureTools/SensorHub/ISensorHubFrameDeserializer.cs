using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.SensorHub
{
    /// <summary>
    /// Decodes the UDP packets of one sensor hub product (suit, legacy suit, glove) into SensorHubFrames.
    /// </summary>
    public interface ISensorHubFrameDeserializer : ILiveInputFrameDeserializer<SensorHubFrame>
    {
    }
}
