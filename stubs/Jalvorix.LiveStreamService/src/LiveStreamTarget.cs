// Stand-in for the target types of Jalvorix.LiveStreamService (outside library, not served): where
// frames go (an endpoint that sends bytes) and how they are built (a frame format).
using System;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.LiveStreamService
{
    /// <summary>Sends one serialized frame; Studio.LiveStreamFrames implements it over UDP.</summary>
    public interface ILiveStreamEndpoint : IDisposable
    {
        void Send(byte[] bytes);
    }

    /// <summary>Builds one serialized frame of the current world state; null sends nothing.</summary>
    public interface ILiveStreamFrame
    {
        byte[] BuildFrame(TimeStruct time);
    }

    public class LiveStreamTarget
    {
        public LiveStreamTarget(ILiveStreamEndpoint endpoint, ILiveStreamFrame frame)
        {
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            Frame = frame ?? throw new ArgumentNullException(nameof(frame));
        }

        public ILiveStreamEndpoint Endpoint { get; }

        public ILiveStreamFrame Frame { get; }
    }
}
