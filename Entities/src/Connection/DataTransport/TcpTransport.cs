/*
 * Receives and sends raw byte payloads over TCP, one payload per connection. StartListening binds
 * a listener and starts the base listening thread. Each ListenTransportInThread call accepts one
 * client and hands it to the thread pool, which reads until the peer closes its side, copies the
 * bytes into an exact-size array and raises onDataReceived with the remote endpoint. Send opens a
 * fresh IPv4 connection, writes the whole array and disposes the client, and that closing marks
 * the end of the payload for the receiver.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EntitiesResources;
using Serilog;

namespace Entities.Connection.DataTransport
{
    public class TcpTransport : DataTransportThread
    {
        private TcpListener _listener;

        public override event EventHandler<DataTransportResult> onDataReceived;

        public override bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null)
        {
            // A null address binds the listener on all local interfaces.
            _listener = new TcpListener(ipAddress ?? IPAddress.Any, port);
            _listener.Start();
            StartListeningThread(token);
            return true;
        }

        protected override void Close()
        {
            _listener?.Stop();
        }

        /// <summary>
        /// Unlike Close, this also closes the underlying socket and clears the field, so later
        /// ListenTransportInThread calls return at the null check.
        /// </summary>
        protected override void Abort()
        {
            _listener?.Stop();
            _listener?.Server?.Close();
            _listener = null;
        }

        public override Task<bool> Send(byte[] data, IPEndPoint endPoint)
        {
            return StartClient(data, endPoint);
        }

        protected override void ListenTransportInThread(CancellationToken token)
        {
            if (token.IsCancellationRequested) return;

            if (_listener == null || !isListening) return;
            TcpClient client;
            try
            {
                // Blocks until a client connects; any failure here is logged and then rethrown
                // wrapped in a DataTransportException.
                client = _listener.AcceptTcpClient();
            }
            catch (Exception e)
            {
                var exception = new DataTransportException($"TCPTransport: {e.Message}", e);
                Logger.Error(exception, exception.Message);
                throw exception;
            }

            // Reading runs on the thread pool, so the listening thread can go back to accepting
            // the next connection.
            ThreadPool.QueueUserWorkItem(async (o) =>
            {
                try
                {
                    using (client)
                    {
                        // Rent can return an array longer than 1024, so the loop always works from
                        // buffer.Length rather than the requested size.
                        var buffer = ArrayPool<byte>.Shared.Rent(1024);
                        using (var stream = client.GetStream())
                        {
                            var bytesBuffered = 0;
                            int bytesRead;
                            do
                            {
                                token.ThrowIfCancellationRequested();
                                var bytesRemaining = buffer.Length - bytesBuffered;
                                // Example: with a 1024-byte buffer filled, bytesBuffered is 1024;
                                // DoubleBuffer rents at least 2048 bytes and returns 1024 bytes of
                                // free space.
                                if (bytesRemaining == 0)
                                {
                                    bytesRemaining = DoubleBuffer(bytesRemaining, bytesBuffered, ref buffer);
                                }

                                bytesRead =
                                    await stream.ReadAsync(buffer, bytesBuffered, bytesRemaining, token);
                                // A zero-byte read means the peer closed its side, which ends the
                                // payload.
                                if (bytesRead == 0)
                                {
                                    break;
                                }

                                bytesBuffered += bytesRead;
                            } while (bytesRead != 0 && !token.IsCancellationRequested);

                            // Only the filled part is copied, because the pooled array may be
                            // longer than the data and may hold stale bytes.
                            var data = new byte[bytesBuffered];
                            Array.Copy(buffer, 0, data, 0, bytesBuffered);

                            this.onDataReceived?.Invoke(this,
                                new DataTransportResult(data, client.Client.RemoteEndPoint as IPEndPoint));
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Cancellation and read errors both land here and are only logged, so no event
                    // is raised for that connection.
                    Logger.Error(exception,
                        $"[TCPTramsport]: Queued listening thread threw exception");
                }
            });
        }

        /// <summary>
        /// Takes the buffer by ref so the caller's variable ends up pointing at the enlarged array.
        /// The old array goes back to the pool after its contents are copied, and the free space is
        /// recomputed without using the value passed in.
        /// </summary>
        private int DoubleBuffer(int bytesRemaining, int bytesBuffered, ref byte[] buffer)
        {
            //When buffer is full reallocate double the size
            var extendedBuffer = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
            Buffer.BlockCopy(buffer, 0, extendedBuffer, 0, buffer.Length);
            ArrayPool<byte>.Shared.Return(buffer);
            buffer = extendedBuffer;

            bytesRemaining = buffer.Length - bytesBuffered;
            return bytesRemaining;
        }

        private static async Task<bool> StartClient(byte[] data, IPEndPoint endPoint)
        {
            try
            {
                // The client is created for IPv4 only.
                using (var sender = new TcpClient(AddressFamily.InterNetwork))
                {
                    await sender.ConnectAsync(endPoint.Address, endPoint.Port);
                    using (var stream = sender.GetStream())
                    {
                        if (stream.CanWrite)
                        {
                            await stream.WriteAsync(data, 0, data.Length);
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new DataTransportException(exception.Message, exception);
            }

            // Reached only when the stream cannot be written, in which case no bytes are sent.
            return false;
        }
    }
}
