/*
 * Bundles the client, endpoint, owning transport, signal, logger and token for UDP receiving;
 * IsCanceled reports true once the token is cancelled or the transport stops listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Serilog;

namespace Entities.Connection.DataTransport
{
    struct UdpState
    {
        public UdpClient client;
        public IPEndPoint endPoint;
        public UdpTransport transport;
        public ManualResetEventSlim messageEvent;
        public ILogger logger;
        public CancellationToken token;

        public bool IsCanceled()
        {
            return token.IsCancellationRequested || !transport.isListening;
        }
    }
}
