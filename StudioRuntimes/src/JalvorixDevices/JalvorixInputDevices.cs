/*
 * Wraps a suit device and keeps its integrated gloves as child devices. The constructor subscribes
 * to the device's glove-set event and seeds children from the currently connected left and right
 * gloves. Each later event adds or removes a glove child under a single lock. Gloves are plain
 * device wrappers with a handedness flag. The remaining types are small value carriers for
 * firmware update notices, update and Wi-Fi connect results, and the automatic Wi-Fi connect input
 * and its progress status.
 */
using System;
using System.Linq;
using System.Net;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using EntityTypes;
using Serilog;
using StudioRuntimes.JalvorixDevices;

namespace StudioRuntimes.JalvorixDevices {
    internal class JalvorixSmartsuitProDevice : JalvorixDevice, ISmartsuitProInputDevice {
        public bool IsSmartsuitPro2 => InputDevice == InputDevices.JalvorixSmartsuitProII;
        public bool IsGloveReadySuit => InputDevice == InputDevices.JalvorixGloveReadySuit;

        private readonly object _lock = new();

        /// <summary>
        /// Subscribing before the seed calls means a glove reported in between is still handled,
        /// and the duplicate check in OnIntegratedSmartgloveAddedRemoved stops it from being added
        /// twice; a null connected glove at seeding simply removes nothing.
        /// </summary>
        internal JalvorixSmartsuitProDevice(ILogger logger, ISmartsuitProDevice device, string firmwareFolderPath, string logFilePath) : base(logger, device, firmwareFolderPath, logFilePath) {
            device.onIntegratedSmartgloveSet += Device_onIntegratedSmartgloveSet;

            OnIntegratedSmartgloveAddedRemoved(device.ConnectedGloveLeft, false);
            OnIntegratedSmartgloveAddedRemoved(device.ConnectedGloveRight, true);
        }

        /// <summary>
        /// The base is disposed first, and then the handler is detached from whichever of the Wi-Fi
        /// and USB devices is a suit device; detaching a handler that was never attached does
        /// nothing for C# events.
        /// </summary>
        public override void Dispose() {
            base.Dispose();

            if (WiFiDevice is ISmartsuitProDevice smartsuitDeviceWifi) {
                smartsuitDeviceWifi.onIntegratedSmartgloveSet -= Device_onIntegratedSmartgloveSet;
            }

            if (USBDevice is ISmartsuitProDevice smartsuitDeviceUsb) {
                smartsuitDeviceUsb.onIntegratedSmartgloveSet -= Device_onIntegratedSmartgloveSet;
            }
        }

        private void Device_onIntegratedSmartgloveSet(object sender, IntegratedSmartgloveSetArgs e) {
            OnIntegratedSmartgloveAddedRemoved(e.Device, e.IsRight);
        }

        /// <summary>
        /// A null glove means that side was removed, so the child whose InputDevice matches isRight
        /// (right or left glove) is dropped. A non-null glove is wrapped and added with this suit
        /// as its ParentDevice. The lock keeps the constructor's seed calls and the event callbacks
        /// from changing ChildDevices at the same time.
        /// </summary>
        private void OnIntegratedSmartgloveAddedRemoved(IIntegratedSmartgloveDevice sgDevice, bool isRight) {
            lock (_lock) {
                if (sgDevice == null) {
                    // SingleOrDefault throws if two children share this InputDevice; the add path
                    // below refuses duplicates, so this method adds at most one per side.
                    var existingChildDevice = ChildDevices.SingleOrDefault(x => x.InputDevice == (isRight ? InputDevices.JalvorixSmartgloveRight : InputDevices.JalvorixSmartgloveLeft));

                    if (existingChildDevice != null) {
                        ChildDevices.Remove(existingChildDevice);
                    }

                    return;
                }

                // A second glove reporting the same InputDevice is logged and ignored rather than
                // replacing the existing child.
                var deviceAlreadyExists = ChildDevices.Any(x => x.InputDevice == sgDevice.GetInputDevice(true));
                if (deviceAlreadyExists) {
                    Logger.Warning("Tried to add a {InputDevice} ({Name}) as a child device to {ThisDevice}, but a child of same InputDevice already exits", sgDevice.GetInputDevice(true), sgDevice.GetInputDeviceDisplayName(false), this);
                    return;
                }

                var smartglove = new JalvorixSmartgloveDevice(Logger, sgDevice, FirmwareFolderPath, LogFilePath) { ParentDevice = this };
                ChildDevices.Add(smartglove);
            }
        }

    }

    internal class JalvorixSmartgloveDevice : JalvorixDevice, ISmartgloveInputDevice {
        public bool IsRight => InputDevice == InputDevices.JalvorixSmartgloveRight;

        internal JalvorixSmartgloveDevice(ILogger logger, ISmartgloveDevice device, string firmwareFolderPath, string logFilePath) : base(logger, device, firmwareFolderPath, logFilePath) {
        }
    }

    /// <summary>
    /// Carries whether a firmware update is in progress and the IP address of the device it
    /// concerns.
    /// </summary>
    public class FirmwareUpdateEventArgs : EventArgs
    {
        public bool IsUpdating { get; }
        public IPAddress DeviceIP { get; }

        public FirmwareUpdateEventArgs(bool isUpdating, IPAddress deviceIP)
        {
            IsUpdating = isUpdating;
            DeviceIP = deviceIP;
        }
    }

    public struct UpdateFirmwareResult {
        public bool HubFirmwareUpdated { get; internal set; }
        public bool SensorFirmwareUpdated { get; internal set; }
    }

    /// <summary>
    /// A default instance reads as connected to neither network nor computer, with no applied
    /// configuration.
    /// </summary>
    public struct WifiConnectResult {
        public bool ConnectedToNetwork { get; internal set; }
        public bool ConnectedToComputer { get; internal set; }
        public NetworkConfiguration? AppliedConfig { get; internal set; }
    }

    /// <summary> 
    /// Input to setup Automatic Wifi Connect. <br/>
    /// SSID and Password are used to configure the SmartSuit Pro to connect to the specified network.<br/>
    /// ReceiverPort is the UDP port that the SmartSuit will send data to ("ReceiverIP" is not required, as the data is sent via UDP, the port is enough for the SmartSuit to send data to the correct device).
    /// </summary>
    public readonly struct AutoWifiConnectInput {
        public string SSID { get; }
        public string Password { get; }
        public int ReceiverPort { get; }

        public AutoWifiConnectInput(string ssid, string password, int receiverPort) {
            SSID = ssid;
            Password = password;
            ReceiverPort = receiverPort;
        }
    }

    /// <summary> 
    /// Structure that represents progress events when configuring the Automatic Wifi Connect. <br/>
    /// Status can be one of the following: <see cref="DeviceWifiConnectionStatus"/>
    /// </summary>
    public readonly struct AutoWifiConnectStatus {
        public DeviceWifiConnectionStatus Status { get; }
        public string CustomStatusText { get; }

        public AutoWifiConnectStatus(DeviceWifiConnectionStatus status, string customStatusText = null) {
            Status = status;
            CustomStatusText = customStatusText;
        }
    }
}
