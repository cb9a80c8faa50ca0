using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// Base of the transports that receive on a background thread. A subclass opens its socket in
    /// StartListening and then calls StartListeningThread; the thread calls ListenTransportInThread
    /// over and over (each call waits for and hands on one message) until StopListening or the
    /// token ends it. StopListening calls Close to unblock a waiting receive, and Abort when the
    /// thread does not end in time.
    /// </summary>
    public abstract class DataTransportThread : IDataTransport
    {
        private const int STOP_TIMEOUT_MS = 1000;

        private Thread _listeningThread;

        protected ILogger Logger { get; }

        /// <summary>
        /// True from StartListeningThread until StopListening.
        /// </summary>
        public bool isListening { get; private set; }

        public abstract event EventHandler<DataTransportResult> onDataReceived;

        protected DataTransportThread()
        {
            Logger = Entities.Abstractions.Helper.Logger.GetLogger().ForContext(GetType());
        }

        public abstract bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null);

        public abstract Task<bool> Send(byte[] payload, IPEndPoint endPoint);

        public virtual Task<bool> StopListening()
        {
            isListening = false;
            Close();

            var thread = _listeningThread;
            _listeningThread = null;
            if (thread != null && thread != Thread.CurrentThread && !thread.Join(STOP_TIMEOUT_MS))
            {
                Abort();
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Starts the background thread that runs ListenTransportInThread until listening stops.
        /// </summary>
        protected void StartListeningThread(CancellationToken token)
        {
            isListening = true;
            _listeningThread = new Thread(() => ListenLoop(token))
            {
                IsBackground = true,
                Name = GetType().Name + " listener"
            };
            _listeningThread.Start();
        }

        private void ListenLoop(CancellationToken token)
        {
            while (isListening && !token.IsCancellationRequested)
            {
                try
                {
                    ListenTransportInThread(token);
                }
                catch (Exception e)
                {
                    // A stop closes the socket under a waiting receive, which ends up here.
                    if (!isListening || token.IsCancellationRequested)
                    {
                        break;
                    }
                    Logger.Warning(e, "{Transport}: receiving failed, listening goes on", GetType().Name);
                }
            }
        }

        /// <summary>
        /// Waits for one message and raises onDataReceived with it.
        /// </summary>
        protected abstract void ListenTransportInThread(CancellationToken token);

        /// <summary>
        /// Stops the socket so that a waiting receive returns.
        /// </summary>
        protected abstract void Close();

        /// <summary>
        /// Closes and releases the socket for good.
        /// </summary>
        protected abstract void Abort();
    }
}
