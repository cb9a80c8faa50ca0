// Stand-in for the device SDK's Wi-Fi manager (the SDK is not in this repository): it opens no socket
// and never finds a device, so its device list stays empty.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using DeviceLibrary.Interfaces;
using Entities.Abstractions.Generics;
using Entities.Connection.DataTransport;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.WiFi
{
    public class WiFiManager : IWiFiManager
    {
        private readonly EventList<IDevice> _connectedDevices = new EventList<IDevice>();
        private readonly HashSet<IPAddress> _blacklistedAddresses = new HashSet<IPAddress>();

        public event EventHandler<string> onDeviceError;
        public event EventHandler<DataTransportResult<SensorHubFrame>> onDataProcessed;

        public IReadOnlyEventList<IDevice> ConnectedDevices => _connectedDevices;

        /// <summary>Finds devices through the motion engine's device service over TCP.</summary>
        public MotionEngineDeviceServiceTCPDeviceListener MotionEngineListener { get; } = new MotionEngineDeviceServiceTCPDeviceListener();

        public Task StartListening() => Task.CompletedTask;

        public Task StopListening() => Task.CompletedTask;

        public void BlacklistIPAddress(IPAddress address)
        {
            _blacklistedAddresses.Add(address);
        }

        public void UnBlacklistIPAddress(IPAddress address)
        {
            _blacklistedAddresses.Remove(address);
        }

        public Task<bool> Abort() => Task.FromResult(true);

        public void Dispose()
        {
        }
    }

    /// <summary>Stand-in for the SDK's listener for the motion engine's device service: it finds no device.</summary>
    public class MotionEngineDeviceServiceTCPDeviceListener
    {
    }
}
