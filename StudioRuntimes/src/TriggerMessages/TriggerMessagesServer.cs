/*
 * Sends and receives recording trigger messages over UDP broadcast on a configurable port.
 * SetWorld hooks the world's recording events, which broadcast a command while sending is enabled.
 * Received commands are routed to the start or stop callback. Requests to turn the receiver on or
 * off are queued and handled by one background loop at a time. That loop collapses bursts into the
 * latest request and restarts the listener when the port changes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Connection.DataTransport;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.Notifications;
using EntityTypes.CommandApiTypes;
using Serilog;
using System.Net;


namespace StudioRuntimes.TriggerMessages
{
    public class TriggerMessagesServer : ITriggerMessages, IDisposable
    {
        public const int DEFAULT_TRIGGER_PORT = 14047;

        public bool sendTriggerMessages { get; private set; }
        public bool receiveTriggerMessages => receiver.isListening;
        public TriggerMessagesReceiver receiver { get; private set; }
        /// <summary>
        /// Read by SetBroadcasting and SendRecordingCommand at use time, so a port change affects
        /// both the next listener start and the next send.
        /// </summary>
        public int triggerPort { get; private set; } = DEFAULT_TRIGGER_PORT;

        private ILogger _logger;
        private World _world;
        private Action<CommandAPIRecordingInput> _triggerStartRecording;
        private Action<CommandAPIRecordingInput> _triggerStopRecording;

        /// <summary>
        /// Port and state of the listener as last applied, compared with the requested values to
        /// skip redundant restarts.
        /// </summary>
        private int _lastPort = DEFAULT_TRIGGER_PORT;
        private int _triggerPacketId = 0;

        /// <summary>
        /// Pending on/off requests, written by callers and drained by the background loop.
        /// </summary>
        private ConcurrentQueue<bool> _stateChangeRequests = new ConcurrentQueue<bool>();

        private bool _lastReceiverState = false;
        /// <summary>
        /// True while a drain loop is running; read and cleared under _stateLock.
        /// </summary>
        private bool _isProcessingChanges = false;
        private readonly object _stateLock = new object();

        public TriggerMessagesServer(ILogger logger)
        {
            // Falls back to the shared logger when none is given.
            _logger = logger?.ForContext<TriggerMessagesServer>() ?? Entities.Abstractions.Helper.Logger.GetLogger().ForContext<TriggerMessagesServer>();

            var processId = System.Diagnostics.Process.GetCurrentProcess().Id;
            // The current process ID lets the serializer drop broadcasts this process sent itself.
            receiver = new TriggerMessagesReceiver(processId);
        }

        public void Dispose()
        {
            if (receiver != null)
            {
                this.receiver.Abort();
                this.receiver.Dispose();
            }
            // Detaches from any world and resets the callbacks to no-ops.
            SetWorld(null, null, null);
        }

        public void UpdateTriggerMessagesData(bool sendTriggerMessages, bool receiveTriggerMessages, int triggerPort)
        {
            // The port is stored before the request is queued, so the loop compares against the
            // new port.
            this.triggerPort = triggerPort;

            this.sendTriggerMessages = sendTriggerMessages;

            SetReceiverRunningState(receiveTriggerMessages);
        }

        public void StopTriggerMessages()
        {
            this.sendTriggerMessages = false;

            SetReceiverRunningState(false);
        }

        public void SetWorld(World mainWorld, Action<CommandAPIRecordingInput> triggerStartRecordingAction, Action<CommandAPIRecordingInput> triggerStopRecordingAction)
        {
            if (_world != null)
            {
                // Unsubscribes from the previous world first, so a world is never hooked twice and
                // a replaced world stops triggering sends.
                _world.OnStartRecording -= OnWorldStartRecording;
                _world.OnStopRecording -= OnWorldStopRecording;
            }

            _world = mainWorld;

            // No-op defaults let OnDataProcessed call the callbacks without null checks.
            _triggerStartRecording = triggerStartRecordingAction ?? (_ => { });
            _triggerStopRecording = triggerStopRecordingAction ?? (_ => { });

            if (_world != null)
            {
                _world.OnStartRecording += OnWorldStartRecording;
                _world.OnStopRecording += OnWorldStopRecording;
            }
        }

        private void SetReceiverRunningState(bool state)
        {
            _stateChangeRequests.Enqueue(state);

            // The flag is checked and set under a lock, so only one loop runs at a time.
            bool startLoop;
            lock (_stateLock)
            {
                startLoop = !_isProcessingChanges;
                _isProcessingChanges = true;
            }

            if (startLoop)
            {
                TaskHelper.FireAndForgetExecute(StartRunningReceiverStateQueue(), null, null);
            }
        }

        /// <summary>
        /// Clearing the flag under the same lock that SetReceiverRunningState takes ensures that a
        /// request queued after the queue was found empty starts a new loop rather than being left
        /// behind.
        /// </summary>
        private bool TryDequeueStateRequest(out bool requestedState)
        {
            lock (_stateLock)
            {
                if (_stateChangeRequests.TryDequeue(out requestedState))
                {
                    return true;
                }

                _isProcessingChanges = false;
                return false;
            }
        }

        private async Task StartRunningReceiverStateQueue()
        {
            _isProcessingChanges = true;

            // Collapses bursts: with queued requests [true, false, true], the first is taken here,
            // the inner drain moves to the last, and SetBroadcasting runs once with true.
            while (TryDequeueStateRequest(out bool requestedState))
            {
                if (_stateChangeRequests.TryDequeue(out bool latestState))
                {
                    while (_stateChangeRequests.TryDequeue(out bool otherLatestState))
                    {
                        latestState = otherLatestState;
                    }

                    requestedState = latestState;
                }

                // Skips only when both state and port already match. A port change while enabled
                // still gets through, and SetBroadcasting restarts the listener.
                if (_lastReceiverState == requestedState && _lastPort == triggerPort)
                {
                    continue;
                }

                await SetBroadcasting(requestedState);
            }
        }

        private async Task SetBroadcasting(bool isEnabled)
        {
            if (isEnabled)
            {
                // Already listening, for example on the old port: unhook and abort before starting
                // again.
                if (_lastReceiverState)
                {
                    receiver.onDataProcessed -= OnDataProcessed;
                    await receiver.Abort();
                }

                await receiver.StartBroadcastListening(triggerPort);
                // The handler is attached only after listening starts, and the disable path
                // detaches it before abort.
                receiver.onDataProcessed += OnDataProcessed;

                _lastPort = triggerPort;
                _lastReceiverState = true;
            }
            else
            {
                receiver.onDataProcessed -= OnDataProcessed;
                await receiver.Abort();

                _lastReceiverState = false;
            }
        }

        private void OnDataProcessed(object sender, DataTransportResult<CommandAPIRecordingInput> input)
        {
            if (input.data.isStart)
            {
                _triggerStartRecording(input.data);
                return;
            }

            _triggerStopRecording(input.data);
        }

        private void OnWorldStartRecording(object sender, CommandAPIRecordingInput args)
        {
            // Start and stop events both send the same way; the input's isStart decides which XML
            // command is written.
            if (sendTriggerMessages)
            {
                SendRecordingCommand(args);
            }
        }

        private void OnWorldStopRecording(object sender, CommandAPIRecordingInput args)
        {
            if (sendTriggerMessages)
            {
                SendRecordingCommand(args);
            }
        }

        private async void SendRecordingCommand(CommandAPIRecordingInput input)
        {
            try
            {
                // The packet ID advances only after a successful send, so a failed send reuses its
                // ID.
                input.packetId = _triggerPacketId;

                // Sends on the configured triggerPort, the same port receivers listen on.
                await receiver.Send(input, new IPEndPoint(IPAddress.Broadcast, triggerPort));

                _triggerPacketId++;
            }
            catch (Exception e)
            {
                // Errors are logged and shown as a notification rather than rethrown, because this
                // async void method has no caller to observe them.
                _logger?.Error($"[{DateTime.Now}] responce - {e.Message}");
                NotificationSystem.Log(
                    "Failed to send the UDP trigger message recording command",
                    NotificationType.Error,
                    null,
                    null,
                    false,
                    true
                );
            }
        }
    }
}
