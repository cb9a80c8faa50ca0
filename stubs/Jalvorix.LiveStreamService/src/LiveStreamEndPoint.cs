// Stand-in for Jalvorix.LiveStreamService's endpoint description (outside library, not served):
// the address and port a target application listens on, and the frame format it reads.
using System;
using System.Net;

namespace Jalvorix.LiveStreamService
{
    public enum LiveStreamingDataFormat
    {
        JSON_V3,
        JSON_V3_LZ4,
        JSON_V4,
        JSON_V4_LZ4,
        VMC,
        VRChat,
    }

    public class LiveStreamEndPoint
    {
        public LiveStreamEndPoint(string address, int port, LiveStreamingDataFormat dataFormat)
        {
            if (port is < 0 or > IPEndPoint.MaxPort)
                throw new ArgumentOutOfRangeException(nameof(port));

            Address = address ?? throw new ArgumentNullException(nameof(address));
            Port = port;
            DataFormat = dataFormat;
        }

        /// <summary>An IP address, or a host name resolved when the stream starts.</summary>
        public string Address { get; }

        public int Port { get; }

        public LiveStreamingDataFormat DataFormat { get; }

        public IPEndPoint GetIPEndPoint()
        {
            if (IPAddress.TryParse(Address, out var ip))
                return new IPEndPoint(ip, Port);

            foreach (var candidate in Dns.GetHostAddresses(Address))
            {
                if (candidate.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return new IPEndPoint(candidate, Port);
            }

            throw new ArgumentException($"No IPv4 address found for '{Address}'");
        }
    }
}
