using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// Every implementation must raise onDataReceived with the raw received bytes so that any
    /// processor can parse them.
    /// </summary>
    public interface IDataTransport
    {
        /// <summary>
        /// Callback for when data is received on some transport start. The dataTransport should always return the raw bytes for any hook listening for this event
        /// </summary>
        event EventHandler<DataTransportResult> onDataReceived;

        /// <summary>
        /// Start listening for data at the ipaddress with the supplied port
        /// <param name="port">The port to receive data on. We need a port to be able to receive multiple data transports on the same ipaddress</param>
        /// <param name="ipAddress">the local ipadress to start receiving data from. This may be a specific network card</param>
        /// </summary>
        bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null);

        /// <summary>
        /// Send data to an endpoint using said transport and if we get an confirmed answer from said endpoint consider it a success
        /// </summary>
        /// <param name="payload">Raw bytes that should be transported</param>
        /// <param name="endPoint">The specific ip end point to send the payload to</param>
        /// <returns>The async task</returns>
        Task<bool> Send(byte[] payload, IPEndPoint endPoint);

        /// <summary>
        /// Stop listening for data
        /// <returns>Was it successful to stop listening for data at so</returns>
        /// </summary>
        Task<bool> StopListening();
    }
}
