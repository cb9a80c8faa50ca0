using Entities.Abstractions.Helper;
using Entities.Connection.DataTransport;
using Serilog;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Connection.Receivers
{
    /// <summary>
    /// Helps to receive data from a transport implementation.
    /// </summary>
    public class DataReceiver : IDataReceiver<DataTransportResult>
    {
        /// <summary>
        /// Provides a way to manage other cancellations in the receiver
        /// </summary>
        private CancellationTokenSource _linkedSource;

        /// <summary>
        /// Provides a way to stop the listening thread inside the transport.
        /// </summary>
        private CancellationTokenSource _internalSource;

        /// <summary>
        /// Casted transport interface, we can abstract further with another interface!
        /// </summary>
        protected IDataTransport Transport { get; private set; }

        /// <summary>
        /// Cancellation Token given through constructor
        /// </summary>
        private readonly CancellationToken _externalSource;

        /// <summary>
        /// Is this network manager receiving data
        /// </summary>
        public bool isListening { get; private set; }
        private readonly ILogger _logger;
        public event EventHandler<DataTransportResult> onDataReceived;

        /// <summary>
        /// Any data receiving type can be abortable, here we can optionally use the token given for the internal source to be more performant. This doe not need additonal allocations!
        /// </summary>
        /// <param name="token"></param>
        public DataReceiver(IDataTransport transport, CancellationToken token = default)
        {
            _logger = Logger.GetLogger<DataReceiver>();
            _externalSource = token;
            Transport = transport;
        }

        /// <summary>
        /// Calling this again while already listening returns true and ignores the new port.
        /// </summary>
        public Task<bool> StartListening(int port)
        {
            if (isListening) return Task.FromResult(true);

            // Old sources are disposed before being replaced, so a restart after Abort does not
            // leak them.
            _internalSource?.Dispose();
            _internalSource = new CancellationTokenSource();
            _linkedSource?.Dispose();
            // Listening stops when either Abort cancels the internal source or the token given to
            // the constructor is cancelled.
            _linkedSource = CancellationTokenSource.CreateLinkedTokenSource(_internalSource.Token, _externalSource);

            var success = Transport.StartListening(port, _linkedSource.Token);
            if (!success)
            {
                _logger.Error("Transporter failed to start listening.");
                return Task.FromResult(false);
            }

            // The handler is attached only after a successful start, so a failed start leaves
            // nothing to detach.
            Transport.onDataReceived += Transport_onDataReceived;
            isListening = true;

            return Task.FromResult(true);
        }

        /// <summary>
        /// Cancels the listening token before detaching and stopping the transport. Returns false
        /// when there is no transport.
        /// </summary>
        public async Task<bool> Abort()
        {
            isListening = false;
            _internalSource?.Cancel();
            if (Transport != null)
            {
                Transport.onDataReceived -= Transport_onDataReceived;
                return await Transport.StopListening();
            }
            return false;
        }

        public virtual void Dispose()
        {
            Abort();
            _internalSource?.Dispose();
            _linkedSource?.Dispose();
        }

    /// <summary>
    /// Handles the received data from the transport implementation.
    /// Override This class to handle datagrams, or other subscription client packets.
    /// </summary>
    /// <param name="data"></param>
    protected virtual void OnDataReceived(DataTransportResult data) { }
    private void Transport_onDataReceived(object sender, DataTransportResult e)
    {

      // The subclass hook runs before the public event, so processed-frame events fire ahead of
      // raw onDataReceived subscribers.
      OnDataReceived(e);
      onDataReceived?.Invoke(this, e);
    }

    public async Task SendBytes(byte[] bytes, IPEndPoint endPoint)
    {
      await Transport.Send(bytes, endPoint);
    }
  }
}
