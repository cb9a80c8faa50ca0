/*
 * Turns frames from one or more UDP receivers into skeletal input in the attached world. Each
 * receiver made by AddANewReceiver reports decoded frames to OnDataProcessed. That method hands
 * skeleton definitions and live frames to the base class sync methods, which find the device's
 * buffer through GetFrameBuffer. The receiver list is only touched under a lock on the list
 * itself, and Dispose stops and drops every receiver.
 */
using System.Collections.Generic;
using Entities.Connection.DataTransport;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Persistence;
using EntityTypes.LiveInputFrames;
using InputDeviceSonyGolem.CaptureTools;
using InputDeviceSonyGolem.Receivers;
using Serilog;

namespace InputDeviceSonyGolem.World
{
    /// <summary>
    /// Plugin for the Sony mocopi (Golem) sensors: one UDP receiver per port, each frame synced
    /// into the attached world through a SonyGolemFrameBuffer of its device (the receiver port).
    /// </summary>
    public class SonyGolemInputPlugin : InputDevicePlugin
    {
        public const int PLUGIN_ID = -789080668;
        public override int pluginID => PLUGIN_ID;

        private readonly ILogger _logger;
        private readonly List<SonyGolemReceiver> _receivers = new List<SonyGolemReceiver>();

        public SonyGolemInputPlugin(ILogger logger)
        {
            _logger = logger ?? Entities.Abstractions.Helper.Logger.GetLogger();
        }

        /// <summary>
        /// A receiver for the port; it is not listening yet (StartListening(port) starts it).
        /// </summary>
        public SonyGolemReceiver AddANewReceiver(int port, string userDeviceID = SonyGolemReceiver.DEFAULT_DEVICE_NAME)
        {
            var receiver = new SonyGolemReceiver(new UdpTransport(), _logger, port, userDeviceID);
            receiver.onDataProcessed += OnDataProcessed;
            // The same lock as in ClearAllReceivers, so adding and clearing never interleave on
            // the list.
            lock (_receivers)
            {
                _receivers.Add(receiver);
            }
            return receiver;
        }

        /// <summary>
        /// Stops and drops every receiver.
        /// </summary>
        public void ClearAllReceivers()
        {
            SonyGolemReceiver[] receivers;
            // The list is copied and emptied under the lock, then each receiver is unsubscribed
            // and disposed outside it, so no Dispose call runs while the lock is held.
            lock (_receivers)
            {
                receivers = _receivers.ToArray();
                _receivers.Clear();
            }

            foreach (var receiver in receivers)
            {
                receiver.onDataProcessed -= OnDataProcessed;
                receiver.Dispose();
            }
        }

        public override void Dispose()
        {
            ClearAllReceivers();
        }

        protected override TypedLiveInputFrameBuffer<SkeletalInputFrame> GetFrameBuffer(Entities.Persistence.World world, string deviceID)
        {
            // The buffer is keyed by this plugin's id and the device id, so each device gets a
            // buffer of its own.
            return world.RegisterHubFrameBuffer<SonyGolemFrameBuffer>(PLUGIN_ID, deviceID);
        }

        private void OnDataProcessed(object sender, DataTransportResult<SkeletalInputFrame> frame)
        {
            // The world is read once into a local, so the null check and the sync call both use
            // the same world.
            var currentWorld = world;
            if (currentWorld == null)
                return;

            if (frame.data.isDefinition)
            {
                SyncLiveInputStaticFrame(currentWorld, frame.data);
            }
            else
            {
                SyncLiveInputDynamicFrame(currentWorld, frame.data);
            }
        }
    }
}
