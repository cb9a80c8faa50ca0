/*
 * Holds one frame of face landmark points with its frame index, frame count and frame rate.
 */
using Entities.Connection.DataTransport;
using MessagePack;
using System.Numerics;
using Entities.Connection.SubscriptionTransport;

namespace Entities.Components.LiveInput
{
    public struct FaceLandmarksSnapshot
    {
        public long frameIndex;
        public ulong frameCount;
        public float frameRate;
        public Vector3[] points;
    }
}
