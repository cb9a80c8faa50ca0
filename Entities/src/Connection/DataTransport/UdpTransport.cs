/*
 * Receives and sends UDP datagrams for the DataTransportThread listening loop. StartListening
 * binds a client and starts the base thread; the client is shared and broadcast-enabled when
 * SetBroadcastListenerState(true) came first. Each ListenTransportInThread call starts one
 * BeginReceive, then blocks on _messageEvent until OnReceive, Close or Abort sets it. OnReceive
 * runs on a callback thread, raises onDataReceived with the bytes and the sender, and sets the
 * event in its finally so the loop starts the next receive. Send uses the listening client when
 * there is one, else a temporary client it disposes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// UDP datagrams: each datagram received on the port is one onDataReceived. With the broadcast
    /// listener state on (set before StartListening) the port is opened shared and with broadcast
    /// enabled, so several listeners on one machine all get broadcast packets such as the recording
    /// trigger messages.
    /// </summary>
    public class UdpTransport : DataTransportThread
    {
        /// <summary>
        /// Null until a bind succeeds and again after Abort; methods copy it to a local before use.
        /// </summary>
        private UdpClient _client;
        private readonly ManualResetEventSlim _messageEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Read only in StartListening, so a change takes effect at the next StartListening.
        /// </summary>
        private bool _broadcastListener;

        public override event EventHandler<DataTransportResult> onDataReceived;

        public void SetBroadcastListenerState(bool state)
        {
            _broadcastListener = state;
        }

        public override bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null)
        {
            // The client is stored in _client only after Bind succeeds; on failure it is disposed
            // and _client keeps its old value.
            var client = new UdpClient(AddressFamily.InterNetwork);
            try
            {
                if (_broadcastListener)
                {
                    // ReuseAddress only takes effect when set before Bind, so this comes first.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    client.EnableBroadcast = true;
                }
                client.Client.Bind(new IPEndPoint(ipAddress ?? IPAddress.Any, port));
            }
            catch (SocketException e)
            {
                client.Dispose();
                Logger.Error(e, "UdpTransport: could not open port {Port}", port);
                return false;
            }

            _client = client;
            StartListeningThread(token);
            return true;
        }

        public override async Task<bool> Send(byte[] payload, IPEndPoint endPoint)
        {
            bool isBroadcast = endPoint.Address.Equals(IPAddress.Broadcast);
            var client = _client;
            bool ownClient = client == null;
            try
            {
                if (ownClient)
                {
                    client = new UdpClient(AddressFamily.InterNetwork);
                }
                if (isBroadcast)
                {
                    client.EnableBroadcast = true;
                }
                int sent = await client.SendAsync(payload, payload.Length, endPoint);
                // A partial send reports false; any exception surfaces as DataTransportException.
                return sent == payload.Length;
            }
            catch (Exception exception)
            {
                throw new DataTransportException(exception.Message, exception);
            }
            finally
            {
                if (ownClient)
                {
                    client?.Dispose();
                }
            }
        }

        protected override void ListenTransportInThread(CancellationToken token)
        {
            var client = _client;
            if (token.IsCancellationRequested || client == null || !isListening) return;

            // Reset before BeginReceive so a Set left over from the previous datagram does not end
            // this wait at once.
            _messageEvent.Reset();
            var state = new UdpState
            {
                client = client,
                endPoint = new IPEndPoint(IPAddress.Any, 0),
                transport = this,
                messageEvent = _messageEvent,
                logger = Logger,
                token = token
            };
            client.BeginReceive(OnReceive, state);

            try
            {
                // A cancelled token throws here; it is swallowed so ListenLoop sees the token and
                // exits.
                _messageEvent.Wait(token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static void OnReceive(IAsyncResult result)
        {
            var state = (UdpState)result.AsyncState;
            try
            {
                IPEndPoint remote = state.endPoint;
                // EndReceive fills remote with the sender's endpoint.
                byte[] data = state.client.EndReceive(result, ref remote);
                if (!state.IsCanceled())
                {
                    state.transport.onDataReceived?.Invoke(state.transport, new DataTransportResult(data, remote));
                }
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed by StopListening.
            }
            catch (SocketException e)
            {
                if (!state.IsCanceled())
                {
                    state.logger?.Warning(e, "UdpTransport: receive failed");
                }
            }
            catch (Exception e)
            {
                // Handler exceptions are logged, not rethrown, because an unhandled exception on
                // this callback thread would end the process.
                state.logger?.Error(e, "UdpTransport: a data handler threw");
            }
            finally
            {
                state.messageEvent.Set();
            }
        }

        protected override void Close()
        {
            // Closing makes the pending receive complete through OnReceive; the Set also releases
            // the wait directly.
            _client?.Close();
            _messageEvent.Set();
        }

        protected override void Abort()
        {
            _client?.Dispose();
            // Unlike Close, clearing _client makes Send fall back to a temporary client and
            // ListenTransportInThread return at once.
            _client = null;
            _messageEvent.Set();
        }
    }
}
