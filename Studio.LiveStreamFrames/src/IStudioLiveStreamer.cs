using System.Collections.Generic;
using Entities.Helper;
using Jalvorix.LiveStreamService;
using Studio.LiveStreamFrames.Structs;

namespace Studio.LiveStreamFrames
{
    /// <summary>
    /// What a Studio scene hands out to control live streaming (StudioRuntimes' IStudioScene.GetStudioLiveStreamer):
    /// the public members of <see cref="StudioFrameStreamer"/>.
    /// </summary>
    public interface IStudioLiveStreamer
    {
        void StartLiveStreamingTo(LiveStreamingTarget targetApplication, IEnumerable<LiveStreamEndPoint> endPoints);
        void StopLiveStreamingTo(LiveStreamingTarget targetApplication);
        void ShutdownLiveStreamingService();
        void SetLiveStreamStreamFramerate(float fps);
        float GetLiveStreamFramerate();
        void SetLiveStreamOnlyPairedLiveInput(bool state);
        bool GetLiveStreamOnlyPairedLiveInput();
        ExposedEntityOptions GetLiveStreamExposedEntityOptions();
    }
}
