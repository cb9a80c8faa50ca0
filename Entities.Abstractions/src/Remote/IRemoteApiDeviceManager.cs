/*
 * A contract for a service that discovers remote devices, reports connects and disconnects through
 * events, pairs a chosen device using an API key and user id, and starts or stops listening.
 */
using System;
using System.Threading.Tasks;

namespace Entities.Abstractions.Remote
{
    //The remote api device manager manages remote device connections and discovery
    public interface IRemoteApiDeviceManager
    {
        event EventHandler<DeviceConnectionUpdateArgs> onDeviceConnected;
        event EventHandler<DeviceConnectionUpdateArgs> onDeviceDisconnected;

        Task PairDevice(IJalvorixGenericDevice targetDevice, string commandApiKey, string userId);

        System.Collections.Generic.ICollection<IJalvorixGenericDevice> GetDevices();
        bool HasDetectedDevices();

        void StartListening();
        void StopListening();
    }
}
