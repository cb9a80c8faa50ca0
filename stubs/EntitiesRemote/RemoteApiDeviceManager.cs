// Stand-in for the maker's RemoteApiDeviceManager (the library is not in this repository), which
// finds the maker's phone apps by their broadcasts on the local network and pairs with them. This
// stand-in opens no socket, so it never detects a device, and nothing can be paired.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Entities.Abstractions.Remote;
using Serilog;

namespace EntitiesRemote
{
    public class RemoteApiDeviceManager : IRemoteApiDeviceManager
    {
        private readonly ILogger _logger;
        private readonly int _broadcastListeningPort;
        private readonly IPAddress _listeningAddress;
        private readonly List<IJalvorixGenericDevice> _devices = new List<IJalvorixGenericDevice>();

        public event EventHandler<DeviceConnectionUpdateArgs> onDeviceConnected;
        public event EventHandler<DeviceConnectionUpdateArgs> onDeviceDisconnected;

        /// <param name="listeningAddress">The local address to listen on; null for any.</param>
        public RemoteApiDeviceManager(ILogger logger, int broadcastListeningPort, IPAddress listeningAddress)
        {
            _logger = logger;
            _broadcastListeningPort = broadcastListeningPort;
            _listeningAddress = listeningAddress;
        }

        public ICollection<IJalvorixGenericDevice> GetDevices() => _devices.AsReadOnly();

        public bool HasDetectedDevices() => _devices.Count > 0;

        public void StartListening()
        {
            _logger?.Information("Phone app discovery is not available in this build; no device will be found on port {Port}", _broadcastListeningPort);
        }

        public void StopListening()
        {
        }

        public Task PairDevice(IJalvorixGenericDevice targetDevice, string commandApiKey, string userId) =>
            Task.FromException(new InvalidOperationException($"Device {targetDevice?.deviceName} was not detected, so it cannot be paired."));
    }
}
