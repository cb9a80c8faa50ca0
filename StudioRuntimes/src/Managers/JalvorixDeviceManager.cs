/*
 * Merges the devices reported by a USB manager and a Wi-Fi manager into one list of wrapper
 * devices, so that a unit seen over both links can appear as a single entry. The constructor
 * subscribes to both managers' connected-device lists. OnDeviceAdded either attaches the new
 * connection to a wrapper found by device ID or by HasDevice, or creates a suit, glove or generic
 * wrapper and raises onAnyDeviceAddedOrRemoved. OnDeviceRemoved detaches the connection and drops
 * the wrapper once it has no connection left. Wrapper events blacklist the device IP and pause USB
 * listening during firmware updates, and merge wrappers that turn out to share an ID.
 */
using System;
using System.Linq;
using System.Net;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using DeviceLibrary.WiFi;
using EntityTypes;
using Entities.Abstractions.Generics;
using Entities.Persistence.Notifications;
using Serilog;
using StudioRuntimes.JalvorixDevices;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.Managers
{
    public class JalvorixDeviceManager : IJalvorixDeviceManager
    {
        /// <summary>
        /// Holds top-level wrappers only; wrappers nested as ChildDevices of another wrapper are
        /// not in this list, and GetDevice searches them in a second pass.
        /// </summary>
        private readonly EventList<IJalvorixDevice> _devices = new EventList<IJalvorixDevice>();

        private readonly IUSBManager _usbManager;
        private readonly IWiFiManager _wifiManager;

        private readonly ILogger _logger;

        /// <summary>
        /// Raised only when a wrapper enters or leaves _devices; attaching or detaching a second
        /// connection on an existing wrapper does not raise it.
        /// </summary>
        public event EventHandler<DeviceAddedRemovedArgs> onAnyDeviceAddedOrRemoved;

        public IReadOnlyEventList<IJalvorixDevice> Devices => _devices;
        /// <summary>
        /// Reaches the listener through the concrete WiFiManager type, so this getter requires that
        /// the injected IWiFiManager be a WiFiManager, or the cast throws InvalidCastException.
        /// </summary>
        public MotionEngineDeviceServiceTCPDeviceListener MotionEngine {
            get {
                return ((WiFiManager)_wifiManager).MotionEngineListener;
            }
        }

        public JalvorixDeviceManager(ILogger logger, IUSBManager usbManager, IWiFiManager wiFiManager)
        {
            _logger = logger.ForContext<JalvorixDeviceManager>();
            _usbManager = usbManager;
            _wifiManager = wiFiManager;

            // Either manager may be null, and that link is then simply not watched; device errors
            // are subscribed for the USB manager only.
            if (_usbManager != null)
            {
                if (_usbManager.ConnectedDevices != null)
                {
                    _usbManager.ConnectedDevices.onItemAdded += OnDeviceAdded;
                    _usbManager.ConnectedDevices.onItemRemoved += OnDeviceRemoved;
                }
                ((IDeviceManager)_usbManager).onDeviceError += UsbManager_onDeviceError;
            }

            if (_wifiManager != null && _wifiManager.ConnectedDevices != null)
            {
                _wifiManager.ConnectedDevices.onItemAdded += OnDeviceAdded;
                _wifiManager.ConnectedDevices.onItemRemoved += OnDeviceRemoved;
            }
        }

        /// <summary>
        /// Disposes each wrapper and then removes the handlers with the same null checks the
        /// constructor used, so the subscriptions are undone exactly as they were made.
        /// </summary>
        public void Dispose()
        {
            foreach (IJalvorixDevice device in _devices)
            {
                device.Dispose();
            }

            if (_usbManager != null)
            {
                if (_usbManager.ConnectedDevices != null)
                {
                    _usbManager.ConnectedDevices.onItemAdded -= OnDeviceAdded;
                    _usbManager.ConnectedDevices.onItemRemoved -= OnDeviceRemoved;
                }
                ((IDeviceManager)_usbManager).onDeviceError -= UsbManager_onDeviceError;
            }

            if (_wifiManager != null && _wifiManager.ConnectedDevices != null)
            {
                _wifiManager.ConnectedDevices.onItemAdded -= OnDeviceAdded;
                _wifiManager.ConnectedDevices.onItemRemoved -= OnDeviceRemoved;
            }
        }

        /// <summary>
        /// Raised by a wrapper once it learns its device ID; if another wrapper already holds that
        /// ID, the sender is taken out of the list and its connection, of type e, is folded into
        /// the existing wrapper.
        /// </summary>
        private void JalvorixDevice_onDeviceIDSet(object sender, ConnectionType e)
        {
            IJalvorixDevice device = sender as IJalvorixDevice;
            // Excluding the sender keeps it from matching itself; SingleOrDefault throws if two
            // other wrappers share the ID, and the as-cast yields null, so no merge happens, when
            // the match is not a JalvorixDevice.
            var existingDevice = _devices.SingleOrDefault(x=>!x.Equals(device) && x.DeviceID == device.DeviceID) as JalvorixDevice;
            if (existingDevice != null)
            {
                _devices.Remove(device);

                existingDevice.AddDeviceType(device, e);
            }
        }

        /// <summary>
        /// While IsUpdating is true the device IP is blacklisted on Wi-Fi and USB listening stops;
        /// when it turns false both are reversed. As an async void handler, exceptions from the
        /// await are not returned to the code that raised the event.
        /// </summary>
        private async void JalvorixDevice_onFirmwareUpdate(object sender, FirmwareUpdateEventArgs args)
        {
            // Guarded because SetIPAddressAsBlacklisted throws ArgumentNullException on a null
            // address.
            if (args.DeviceIP != null)
            {
                SetIPAddressAsBlacklisted(args.DeviceIP, args.IsUpdating);
            }
            await SetListenForDevices(ConnectionType.USB, !args.IsUpdating);
        }

        private void UsbManager_onDeviceError(object sender, string errorMessage)
        {
            NotificationSystem.Log(errorMessage, NotificationType.Error);
        }

        public bool HasAnyDevices => _devices.Count > 0;

        public bool TryGetJalvorixDevice(IInputDevice inputDevice, out IJalvorixDevice device)
        {
            return TryGetJalvorixDevice<IJalvorixDevice>(inputDevice, out device);
        }

        /// <summary>
        /// Checks the wrapper itself, then its Wi-Fi device, then its USB device, and returns the
        /// first that is a T, so when both connections are T the Wi-Fi one is returned.
        /// </summary>
        public bool TryGetDeviceOfType<T>(IInputDevice inputDevice, out T device) where T : IInputDevice
        {
            if (TryGetJalvorixDevice(inputDevice, out var jalvorixDevice))
            {
                if (jalvorixDevice is T jalvorixDeviceT)
                {
                    device = jalvorixDeviceT;
                    return true;
                }else if (jalvorixDevice.WiFiDevice is T wifiDeviceT)
                {
                    device = wifiDeviceT;
                    return true;
                }else if (jalvorixDevice.USBDevice is T usbDeviceT)
                {
                    device = usbDeviceT;
                    return true;
                }
            }

            device = default;
            return false;
        }

        public bool TryGetMatchingSmartglovePair(IJalvorixDevice smartglove, out IJalvorixDevice otherSmartglove)
        {
            // Throws when WiFiDevice is not a glove, and also when it is null, because an is-test
            // on null is false.
            if (!(smartglove.WiFiDevice is ISmartgloveDevice))
            {
                throw new InvalidOperationException("Device is not of type ISmartgloveDevice");
            }

            // The pair is matched on HubSerialNumber; SingleOrDefault throws if more than one
            // wrapper in the list has that serial.
            otherSmartglove = _devices.SingleOrDefault(x => x.HubSerialNumber == smartglove.HubSerialNumber);
            if (otherSmartglove != null && !(otherSmartglove.WiFiDevice is ISmartgloveDevice))
            {
                throw new InvalidOperationException("Found device pair is not of type ISmartgloveDevice");
            }

            return otherSmartglove != null;
        }

        /// <summary>
        /// Reads the firmware folder from the USB manager, so this method and the next one require
        /// a non-null USB manager.
        /// </summary>
        public FirmwareVersion GetLatestCoilFirmwareVersion()
        {
            return DeviceLibraryHelper.GetLatestAvailableCoilFirmwareVersion(_usbManager.FirmwareFolderPath);
        }

        public FirmwareVersion GetLatestSmartgloveFirmwareVersion()
        {
            return DeviceLibraryHelper.GetLatestSmartgloveFirmwareVersion(_usbManager.FirmwareFolderPath);
        }

        /// <summary>
        /// A non-blank DeviceID is matched by ID; otherwise an IDevice is matched by HasDevice.
        /// Each search tries the top-level wrappers first, then all their ChildDevices. Any other
        /// input returns default, and a found wrapper that is not a T makes the cast throw.
        /// </summary>
        private T GetDevice<T>(IInputDevice inputDevice) where T : IJalvorixDevice
        {
            if (!string.IsNullOrWhiteSpace(inputDevice.DeviceID))
            {
                IJalvorixDevice device = _devices.SingleOrDefault(x => x.DeviceID == inputDevice.DeviceID);
                if (device == null)
                {
                    // SingleOrDefault throws if two child wrappers match, so IDs are expected to
                    // be unique across all children.
                    device = _devices.SelectMany(x => x.ChildDevices).SingleOrDefault(x => x.DeviceID == inputDevice.DeviceID);
                }
                return (T)device;
            }
            else if (inputDevice is IDevice deviceToFind)
            {
                IJalvorixDevice device = _devices.SingleOrDefault(x => x.HasDevice(deviceToFind));
                if (device == null)
                {
                    device = _devices.SelectMany(x => x.ChildDevices).SingleOrDefault(x => x.HasDevice(deviceToFind));
                }
                return (T)device;
            }

            return default;
        }

        private bool TryGetJalvorixDevice<T>(IInputDevice inputDevice, out T device) where T : IJalvorixDevice
        {
            device = GetDevice<T>(inputDevice);
            return device != null;
        }

        /// <summary>
        /// Looking the connection up first means a second link from a known unit, matched by ID or
        /// by HasDevice, extends the existing wrapper instead of creating a duplicate.
        /// </summary>
        private void OnDeviceAdded(object sender, IDevice device)
        {
            if (TryGetJalvorixDevice(device, out JalvorixDevice existingDevice))
            {
                existingDevice.AddDeviceType(device);
                
                _logger.Information("Adding new {DeviceType} device to {Device}", JalvorixDeviceHelper.GetConnectionType(device), existingDevice);
            }
            else
            {
                JalvorixDevice newDevice;
                // Suits and gloves get their own wrappers; any other device type falls back to the
                // base JalvorixDevice.
                if (device is ISmartsuitProDevice suitDevice)
                {
                    newDevice = new JalvorixSmartsuitProDevice(_logger, suitDevice, _usbManager.FirmwareFolderPath, _usbManager.LogFolderPath);
                }
                else if (device is ISmartgloveDevice gloveDevice)
                {
                    newDevice = new JalvorixSmartgloveDevice(_logger, gloveDevice, _usbManager.FirmwareFolderPath, _usbManager.LogFolderPath);
                }
                else
                {
                    newDevice = new JalvorixDevice(_logger, device, _usbManager.FirmwareFolderPath, _usbManager.LogFolderPath);
                }

                existingDevice = newDevice;
                // These handlers are attached once, when the wrapper is created, and detached in
                // OnDeviceRemoved when the wrapper leaves the list.
                existingDevice.onFirmwareUpdate += JalvorixDevice_onFirmwareUpdate;
                existingDevice.onDeviceIDSet += JalvorixDevice_onDeviceIDSet;

                _logger.Information("Adding new device {Device} to devices list", existingDevice);
                _devices.Add(existingDevice);
                // The event reports the connection type of the link that caused the wrapper to be
                // created.
                onAnyDeviceAddedOrRemoved?.Invoke(this, new DeviceAddedRemovedArgs(existingDevice, JalvorixDeviceHelper.GetConnectionType(device), true));
            }
        }

        /// <summary>
        /// Every removal must match an earlier add; an unknown connection throws
        /// InvalidOperationException instead of being ignored.
        /// </summary>
        private void OnDeviceRemoved(object sender, IDevice device)
        {
            if (!TryGetJalvorixDevice(device, out JalvorixDevice deviceToRemove))
            {
                throw new InvalidOperationException("Could not find matching IJalvorixDevice to remove from devices list: " + device.GetLogInfo());
            }
            deviceToRemove.RemoveDeviceType(device);
            _logger.Information("Removing {DeviceType} device from {Device}", JalvorixDeviceHelper.GetConnectionType(device), deviceToRemove);

            // A wrapper that still has another link, for example Wi-Fi after USB is unplugged,
            // stays in the list and no event is raised.
            if (deviceToRemove.HasAnyConnection)
            {
                return;
            }

            deviceToRemove.onFirmwareUpdate -= JalvorixDevice_onFirmwareUpdate;
            deviceToRemove.onDeviceIDSet -= JalvorixDevice_onDeviceIDSet;

            // Child wrappers are disposed and cleared before the parent leaves the list, so no
            // child stays reachable through it.
            foreach (JalvorixDevice childDevices in deviceToRemove.ChildDevices.Cast<JalvorixDevice>())
            {
                childDevices.Dispose();
            }
            deviceToRemove.ChildDevices.Clear();

            _logger.Information("Removing device {Device} from devices", deviceToRemove);
            _devices.Remove(deviceToRemove);
            // The event reports the connection type of the link whose removal emptied the wrapper.
            onAnyDeviceAddedOrRemoved?.Invoke(this, new DeviceAddedRemovedArgs(deviceToRemove, JalvorixDeviceHelper.GetConnectionType(device), false));
        }

        private void SetIPAddressAsBlacklisted(IPAddress iPAddress, bool blacklist)
        {
            if (iPAddress == null)
            {
                throw new ArgumentNullException(nameof(iPAddress));
            }

            if (blacklist)
            {
                _wifiManager.BlacklistIPAddress(iPAddress);
            }
            else
            {
                _wifiManager.UnBlacklistIPAddress(iPAddress);
            }
        }

        /// <summary>
        /// Maps the connection type to its manager; any value other than USB or WIFI throws
        /// ArgumentOutOfRangeException. In this class only USB is passed, from the firmware-update
        /// handler.
        /// </summary>
        private async System.Threading.Tasks.Task SetListenForDevices(ConnectionType connectionType, bool listen)
        {
            IDeviceManager deviceManager;
            switch (connectionType)
            {
                case ConnectionType.USB:
                    deviceManager = _usbManager;
                    break;
                case ConnectionType.WIFI:
                    deviceManager = _wifiManager;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(connectionType), connectionType, null);
            }

            if (listen)
            {
                await deviceManager.StartListening();
            }
            else
            {
                await deviceManager.StopListening();
            }
        }
    }

    public class DeviceAddedRemovedArgs : EventArgs
    {
        public IJalvorixDevice Device { get; }
        public ConnectionType ConnectionType { get; }
        public bool Added { get; }

        public DeviceAddedRemovedArgs(IJalvorixDevice device, ConnectionType connectionType, bool added)
        {
            Device = device;
            ConnectionType = connectionType;
            Added = added;
        }
    }
}
