using JalvorixTeamsUtil.Extensions;
using System;
using DeviceLibrary.Models;
using DeviceLibrary.WiFi;
using Entities.Abstractions.Generics;
using EntityTypes;
using StudioRuntimes.JalvorixDevices;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Manages everything concerning Jalvorix Devices, which are most inputdevices such as Jalvorix Gloves and Jalvorix Coil, but not Vicon or LiveInput
    /// </summary>
    public interface IJalvorixDeviceManager
    {
        /// <summary>
        /// A single event for both additions and removals; the args tell which happened.
        /// </summary>
        event EventHandler<DeviceAddedRemovedArgs> onAnyDeviceAddedOrRemoved;

        IReadOnlyEventList<IJalvorixDevice> Devices { get; }

        /// <summary>
        /// Listener that discovers devices through the motion engine device service over TCP.
        /// </summary>
        MotionEngineDeviceServiceTCPDeviceListener MotionEngine { get; }

        bool HasAnyDevices { get; }

        /// <summary>
        /// Try pattern: returns false and leaves device unset when there is no match.
        /// </summary>
        bool TryGetJalvorixDevice(IInputDevice inputDevice, out IJalvorixDevice device);
        bool TryGetDeviceOfType<T>(IInputDevice inputDevice, out T device) where T : IInputDevice;

        /// <summary>
        /// Finds the other glove of a pair; returns false when no match is connected.
        /// </summary>
        bool TryGetMatchingSmartglovePair(IJalvorixDevice smartglove, out IJalvorixDevice otherSmartglove);

        FirmwareVersion GetLatestCoilFirmwareVersion();
        FirmwareVersion GetLatestSmartgloveFirmwareVersion();
    }
}
