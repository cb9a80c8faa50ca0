/*
 * Merges a USB connection and a WiFi connection to one physical unit into a single device object
 * that callers query and command. It subscribes to each underlying IDevice's events, copies that
 * connection's state into its own properties, and raises its own events, so listeners see one
 * device whichever link reported the change. AddDeviceType and RemoveDeviceType attach and detach
 * connections and keep the DeviceID shared. SetInitializedDeviceValues copies identity and
 * firmware data once a connection has initialized, while UpdateDeviceValues refreshes status on
 * every event and always ends by raising onDeviceUpdated. Firmware, WiFi setup, sensor boot and
 * log commands run through PerformDeviceCommand, which marks the USB connection busy, logs
 * failures and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DeviceLibrary;
using DeviceLibrary.Exceptions;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Serilog;
using Entities.Extensions;
using StudioRuntimes.Utilities;
using Entities.Connection;
using Entities.Persistence.Notifications;
using System.Threading;
using System.Threading.Tasks;

namespace StudioRuntimes.JalvorixDevices;

/// <summary>
/// Holds at most one USB and one WiFi connection at a time; ParentDevice and ChildDevices link
/// units into a hierarchy, and EMF residual changes on a child are re-raised on its parent.
/// </summary>
internal class JalvorixDevice : IJalvorixDevice
{
    /// <summary>
    /// Milliseconds to wait after writing network data before checking whether a WiFi connection
    /// has appeared; used by ConnectToWifiNetwork and after each AutoWifiConnect attempt.
    /// </summary>
    public const int WAIT_FOR_WIFI_CONNECTION_DELAY = 3000;

    public event EventHandler onDeviceUpdated;
    public event EventHandler<ConnectionType> onDeviceIDSet;
    public event EventHandler<ConnectionType> onDeviceInitialized;
    public event EventHandler<ConnectionType> onDeviceTypeAdded;
    public event EventHandler<ConnectionType> onDeviceTypeRemoved;
    public event EventHandler<FirmwareUpdateEventArgs> onFirmwareUpdate;
    public event EventHandler onEmfResidualStateChanged;

    public IUSBDevice USBDevice { get; private set; }

    public IWiFiDevice WiFiDevice { get; private set; }

    public IJalvorixDevice ParentDevice { get; set; }

    public List<IJalvorixDevice> ChildDevices { get; } = [];

    public InputDevices InputDevice { get; private set; }
    public InputDevices InputDeviceGeneric { get; private set; }
    public InputDeviceTypes InputDeviceType { get; private set; }

    public DeviceStatus Status { get; private set; }
    public DeviceError ErrorType { get; private set; }

    public FirmwareVersion CurrentHubVersion { get; private set; }
    public FirmwareVersion LatestHubVersion { get; private set; }
    public FirmwareVersion CurrentSensorVersion { get; private set; }
    public FirmwareVersion LatestSensorVersion { get; private set; }

    public string DeviceID { get; private set; }
    public string DeviceName { get; private set; }
    public string DisplayName { get; private set; }
    public string DisplayNameWithID { get; private set; }
    public string DeviceTypeName { get; private set; }
    public string LogInfo { get; private set; }
    public string HubSerialNumber { get; private set; }
    public string HubCpuID { get; private set; }
    public string HubProductionAssemblyNumber { get; private set; }
    public string StatusMessage { get; private set; }
    public string CannotUpgradeFirmwareReason { get; private set; }

    public int ProductID { get; private set; }

    public bool HasAnyConnection => USBDevice != null || WiFiDevice != null;
    public bool IsUSBConnected => USBDevice != null;
    public bool IsWiFiConnected => WiFiDevice != null;
    public bool HasSensors { get; private set; }
    /// <summary>
    /// True only when the WiFi connection was found service-compatible at initialization and
    /// reports at least one sensor; a null sensor list counts as zero.
    /// </summary>
    public bool HasWifiSensorData => _deviceServiceCompatible && (WiFiDevice.SensorWifiData.Sensors?.Count() ?? 0) > 0;
    public bool IsInitializing { get; private set; }
    /// <summary>
    /// Stays false while the latest status update reports initializing, even if an earlier
    /// initialization finished; IsInitializing comes from UpdateDeviceValues and _initialized from
    /// SetInitializedDeviceValues.
    /// </summary>
    public bool HasInitialized => !IsInitializing && _initialized;
    public bool InitializedSuccessfully => HasInitialized && _initializedSuccessfully;
    public bool RequiresReboot => USBDevice?.RequireReboot ?? false;
    public bool IsPerformingUSBCommand => USBDevice?.IsPerformingUSBCommand ?? false;
    public bool IsInBootloaderMode { get; private set; }
    public bool HasError { get; private set; }
    public bool HasNewFirmware { get; private set; }
    public bool HasNewHubFirmware { get; private set; }
    public bool HasNewSensorFirmware { get; private set; }
    public bool CanUpgradeFirmware { get; private set; }
    public bool SupportsCustomName { get; private set; }
    public bool SupportsBoostMode => WiFiDevice is ISmartsuitProDevice ssp && ssp.SupportsBoostMode;
    public bool IsBoostModeEnabled => WiFiDevice is ISmartsuitProDevice ssp && ssp.IsBoostModeEnabled;
    public bool HasBadEmfResidualState => WiFiDevice?.HasBadEmfResidualState ?? false;
    public bool CanConfigureNetwork => USBDevice?.CanConfigureNetwork ?? false;
    public bool SupportsNetworkConfiguration => USBDevice?.SupportsNetworkConfiguration ?? false;
    /// <summary>
    /// With no USB connection this is the default NetworkConfiguration rather than null.
    /// </summary>
    public NetworkConfiguration NetworkConfiguration => USBDevice?.NetworkConfiguration ?? default;
    public List<WifiScanData> ScannedWifiNetworks => USBDevice?.ScannedWifiNetworks ?? [];

    /// <summary>
    /// Passed to every firmware comparison and status query, so status text and upgrade flags are
    /// computed against the firmware files found here.
    /// </summary>
    protected readonly string FirmwareFolderPath;
    protected readonly string LogFilePath;
    protected readonly ILogger Logger;

    private bool _initialized;
    private bool _initializedSuccessfully;
    /// <summary>
    /// Set only from a WiFi connection at initialization and cleared when that connection is
    /// removed, so HasWifiSensorData never reads a missing WiFiDevice through a stale flag.
    /// </summary>
    private bool _deviceServiceCompatible;

    /// <summary>
    /// The first connection fixes ProductID and the type names; DeviceID is still null here, so the
    /// ID check in AddDeviceType accepts it.
    /// </summary>
    internal JalvorixDevice(ILogger logger, IDevice device, string firmwareFolderPath, string logFilePath)
    {
        Logger = logger.ForContext<JalvorixDevice>();
        FirmwareFolderPath = firmwareFolderPath;
        LogFilePath = logFilePath;
        ProductID = device.ProductID;
        SetDeviceTypes(device);
        AddDeviceType(device);
    }

    /// <summary>
    /// Detaches each present connection; every removal raises onDeviceTypeRemoved and
    /// onDeviceUpdated.
    /// </summary>
    public virtual void Dispose()
    {
        if (USBDevice != null)
            RemoveDeviceType(USBDevice);
        if (WiFiDevice != null)
            RemoveDeviceType(WiFiDevice);
    }

    /// <summary>
    /// The ID is stored before onDeviceIDSet is raised so listeners reading DeviceID see the new
    /// value.
    /// </summary>
    private void Device_onDeviceIDSet(object sender, EventArgs e)
    {
        IDevice device = sender as IDevice;
        Logger.Information("Device ID set for {ConnectionType} device: {Device}", JalvorixDeviceHelper.GetConnectionType(device).GetDescription(), this);
        DeviceID = device.DeviceID;
        onDeviceIDSet?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));
        UpdateDeviceValues(device);
    }

    /// <summary>
    /// Initialization data is read back from the connection itself and copied before
    /// onDeviceInitialized is raised, so listeners see the refreshed identity and firmware values.
    /// </summary>
    private void Device_onDeviceInitialized(object sender, bool initializedSuccessfully)
    {
        IDevice device = sender as IDevice;
        SetInitializedDeviceValues(device);
        onDeviceInitialized?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));
        UpdateDeviceValues(device);
    }

    private void Device_onDeviceStatusUpdate(object sender, EventArgs e) => UpdateDeviceValues(sender as IDevice);

    /// <summary>
    /// A rename made through one connection makes the other connection reload its name, keeping
    /// both links in agreement; the finally block refreshes displayed values even if that reload
    /// fails.
    /// </summary>
    private async void Device_onDeviceRenamed(object sender, string newName)
    {
        IDevice device = sender as IDevice;
        try {
            if (JalvorixDeviceHelper.GetConnectionType(device) == ConnectionType.USB && IsWiFiConnected)
                await WiFiDevice.LoadDeviceName();
            else if (JalvorixDeviceHelper.GetConnectionType(device) == ConnectionType.WIFI && IsUSBConnected)
                await USBDevice.LoadDeviceName();
        } finally {
            UpdateDeviceValues(device);
        }
    }

    /// <summary>
    /// No values are re-read here because the boost properties are read live from WiFiDevice;
    /// raising onDeviceUpdated is enough for listeners to pick up the change.
    /// </summary>
    private void SspDevice_onBoostModeChanged(object sender, bool boostModeEnabled)
    {
        NotificationSystem.Log($"Boost Mode {(boostModeEnabled ? "enabled" : "disabled")} for {DisplayNameWithID}", NotificationType.Info, null, null, false, true);
        onDeviceUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The event is raised on this device and then on a JalvorixDevice parent, so listeners on the
    /// parent also learn of a child's EMF change.
    /// </summary>
    private void WiFiDevice_onEmfResidualStateChanged(object sender, EventArgs e)
    {
        RaiseOnEmfResidualStateChanged();
        if (ParentDevice is JalvorixDevice device) {
            device.RaiseOnEmfResidualStateChanged();
        }
    }

    /// <summary>
    /// Returns null when that connection is not present; any ConnectionType other than USB or WIFI
    /// throws.
    /// </summary>
    public IDevice GetDeviceType(ConnectionType type)
    {
        return type switch {
            ConnectionType.USB => USBDevice,
            ConnectionType.WIFI => WiFiDevice,
            _ => throw new NotImplementedException(type.ToString())
        };
    }

    /// <summary>
    /// A null argument yields false; otherwise the connection is compared by Equals against both
    /// slots.
    /// </summary>
    public bool HasDevice(IDevice device) => device != null && (device.Equals(WiFiDevice) || device.Equals(USBDevice));

    /// <summary>
    /// Attaches the same-type connection taken from another device; it is not removed from that
    /// other device here.
    /// </summary>
    internal void AddDeviceType(IJalvorixDevice device, ConnectionType connectionType)
    {
        AddDeviceType(device.GetDeviceType(connectionType));
    }

    /// <summary>
    /// Once an ID is known, a connection with a different ID is rejected. Re-adding the connection
    /// already held returns before any subscription, so handlers are not attached twice.
    /// </summary>
    internal void AddDeviceType(IDevice device)
    {
        if (DeviceID != null && DeviceID != device.DeviceID)
            throw new InvalidOperationException($"Device ID mismatch. Expected {DeviceID}, new device has {device.DeviceID}.");
        if (device is IUSBDevice usbDevice)
        {
            if (usbDevice.Equals(USBDevice))
                return;
            USBDevice = usbDevice;
            // The USB link scans for WiFi networks during initialization only when the unit is not
            // already reachable over WiFi.
            USBDevice.WifiScanOnInitialize = !IsWiFiConnected;
        }
        else if (device is IWiFiDevice wifiDevice)
        {
            if (wifiDevice.Equals(WiFiDevice))
                return;
            WiFiDevice = wifiDevice;
        }
        else
        {
            throw new InvalidCastException($"Device type {device.GetType()} not supported");
        }

        // The ID handler is attached first so an ID assigned during the later steps still reaches
        // this device.
        device.onDeviceIDSet += Device_onDeviceIDSet;
        // An already-initialized device has its values copied now; the handler still refreshes
        // them when it is initialized again, as after a firmware update.
        if (device.HasInitialized)
            SetInitializedDeviceValues(device);
        device.onDeviceInitialized += Device_onDeviceInitialized;
        device.onDeviceStatusUpdate += Device_onDeviceStatusUpdate;
        device.onDeviceRenamed += Device_onDeviceRenamed;
        if (device is ISmartsuitProDevice ssp)
            ssp.onBoostModeChanged += SspDevice_onBoostModeChanged;
        if (device is IWiFiDevice wifi)
            wifi.onEmfResidualStateChanged += WiFiDevice_onEmfResidualStateChanged;
        // The added event fires before values are refreshed; the closing UpdateDeviceValues then
        // raises onDeviceUpdated.
        Logger.Information("Added {ConnectionType} device: {Device}", JalvorixDeviceHelper.GetConnectionType(device).GetDescription(), this);
        onDeviceTypeAdded?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));
        UpdateDeviceValues(device);
    }

    /// <summary>
    /// Requires the connection's ID to match this device's and the connection to be one of the two
    /// held, otherwise it throws. Every handler attached in AddDeviceType is detached; the values
    /// taken from the removed connection are not re-read from the one that remains.
    /// </summary>
    internal void RemoveDeviceType(IDevice device)
    {
        if (DeviceID != device.DeviceID)
            throw new ArgumentException($"Device ID mismatch; expected {DeviceID}, was {device.DeviceID}. {LogInfo}. {device.GetLogInfo()}");
        if (device.Equals(USBDevice))
            USBDevice = null;
        else if (device.Equals(WiFiDevice))
        {
            WiFiDevice = null;
            // The compatibility flag describes the removed WiFi connection, so it must not outlive
            // it.
            _deviceServiceCompatible = false;
        }
        else
            throw new InvalidCastException($"Device type {device.GetLogInfo()} not added to {this}");
        device.onDeviceStatusUpdate -= Device_onDeviceStatusUpdate;
        device.onDeviceRenamed -= Device_onDeviceRenamed;
        device.onDeviceInitialized -= Device_onDeviceInitialized;
        device.onDeviceIDSet -= Device_onDeviceIDSet;
        if (device is ISmartsuitProDevice ssp)
            ssp.onBoostModeChanged -= SspDevice_onBoostModeChanged;
        if (device is IWiFiDevice wifi)
            wifi.onEmfResidualStateChanged -= WiFiDevice_onEmfResidualStateChanged;
        Logger.Information("Removed {ConnectionType} device: {Device}", JalvorixDeviceHelper.GetConnectionType(device).GetDescription(), this);
        onDeviceTypeRemoved?.Invoke(this, JalvorixDeviceHelper.GetConnectionType(device));
        onDeviceUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The two GetInputDevice calls differ only in their flag argument, giving InputDevice and
    /// InputDeviceGeneric; this runs in the constructor and again after initialization.
    /// </summary>
    private void SetDeviceTypes(IDevice device)
    {
        InputDevice = DeviceLibraryHelper.GetInputDevice(device, true);
        InputDeviceGeneric = DeviceLibraryHelper.GetInputDevice(device, false);
        DeviceName = DeviceLibraryHelper.GetInputDeviceDisplayName(device, false);
        InputDeviceType = DeviceLibraryHelper.GetInputDeviceType(device);
        DeviceTypeName = DeviceLibraryHelper.GetInputDeviceTypeDisplayName(device);
    }

    /// <summary>
    /// Precondition: the connection has finished initializing, otherwise this throws. Identity,
    /// bootloader state, sensor presence and firmware comparisons are all taken from that one
    /// connection, and the firmware checks use FirmwareFolderPath.
    /// </summary>
    private void SetInitializedDeviceValues(IDevice device)
    {
        if (!device.HasInitialized)
            throw new InvalidOperationException($"Device has not yet initialized | {device.GetLogInfo()}");
        DeviceID = device.DeviceID;
        SetDeviceTypes(device);
        _initialized = device.HasInitialized;
        _initializedSuccessfully = device.InitializedSuccessfully;
        IsInBootloaderMode = device.IsInBootloaderMode;
        // Only whether sensor data could be read matters here; the data itself is discarded.
        HasSensors = device.TryGetSensorData(out ComSensorData _);
        if (device is IWiFiDevice wifiDevice)
            _deviceServiceCompatible = wifiDevice.IsDeviceServiceCompatible();
        HubSerialNumber = device.HubSerialNumber;
        HubCpuID = device.HubCpuID;
        HubProductionAssemblyNumber = device.HubProductionAssemblyNumber;
        // The out values from the next three calls are stored only after all checks have run, so
        // the version properties are updated together.
        HasNewFirmware = device.HasNewFirmware(FirmwareFolderPath);
        HasNewHubFirmware = device.HasNewHubFirmware(FirmwareFolderPath, out FirmwareVersion latestHubVersion, out FirmwareVersion currentHubVersion);
        HasNewSensorFirmware = device.HasNewSensorFirmware(FirmwareFolderPath, out FirmwareVersion latestSensorVersion, out FirmwareVersion currentSensorVersion);
        CanUpgradeFirmware = device.CanUpgradeFirmware(FirmwareFolderPath, out string cannotUpgradeFirmwareReason);
        LatestHubVersion = latestHubVersion;
        CurrentHubVersion = currentHubVersion;
        LatestSensorVersion = latestSensorVersion;
        CurrentSensorVersion = currentSensorVersion;
        CannotUpgradeFirmwareReason = cannotUpgradeFirmwareReason;
        SupportsCustomName = device.SupportsCustomName;
    }

    /// <summary>
    /// Values come from whichever connection raised the event, so the last connection to report
    /// sets Status, StatusMessage and the display names. This always raises onDeviceUpdated.
    /// </summary>
    private void UpdateDeviceValues(IDevice device)
    {
        LogInfo = device.GetLogInfo();
        Status = device.GetStatus(FirmwareFolderPath);
        StatusMessage = device.GetStatusMessage(FirmwareFolderPath);
        HasError = device.HasError;
        ErrorType = device.ErrorType;
        IsInitializing = device.IsInitializing;
        DisplayName = DeviceLibraryHelper.GetDeviceDisplayName(device, false);
        DisplayNameWithID = DeviceLibraryHelper.GetDeviceDisplayName(device, true);
        onDeviceUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// GetAnyDevice prefers USB; the rename event from that connection then makes the WiFi
    /// connection reload its name.
    /// </summary>
    public async Task RenameDevice(string newName)
    {
        await PerformDeviceCommand(GetAnyDevice(), async (device) =>
        {
            await device.RenameDevice(newName);
        });
    }

    /// <summary>
    /// Checks run in order: the WiFi connection must be of the boost-capable type, then must report
    /// boost support; each failure throws InvalidOperationException before any command is sent.
    /// </summary>
    public async Task SetBoostModeEnabled(bool enabled)
    {
        if (WiFiDevice is not ISmartsuitProDevice sspDevice)
            throw new InvalidOperationException($"{WiFiDevice} is not of type {nameof(ISmartsuitProDevice)}");

        if (!SupportsBoostMode)
            throw new InvalidOperationException($"Cannot set boost mode for {LogInfo}");

        await PerformDeviceCommand(sspDevice, async (device) =>
        {
            await ((ISmartsuitProDevice)device).SetBoostModeEnabled(enabled);
        });
    }

    /// <summary>
    /// Throws unless HasWifiSensorData holds, so the conversion always receives sensors from a
    /// compatible WiFi connection.
    /// </summary>
    public IMCUSensorData[] GetIMUSensorData()
    {
        if (!HasWifiSensorData)
            throw new InvalidOperationException($"No wifi sensor data available for {LogInfo}");
        return DeviceLibraryHelper.ToIMCUSensorData(WiFiDevice.SensorWifiData.Sensors);
    }

    /// <summary>
    /// SingleOrDefault throws if two children share the same InputDevice; no match returns false
    /// with childDevice null.
    /// </summary>
    public bool TryGetChildInputDevice(InputDevices inputDevice, out IJalvorixDevice childDevice)
    {
        // Get the SingleOrDefault child device that matches the input device type
        childDevice = ChildDevices.SingleOrDefault(d => d.InputDevice == inputDevice);
        return childDevice != null;
    }

    /// <summary>
    /// Needs USB and an idle USB link. The hub is updated before the sensors; sensors only when the
    /// unit has them. forceReinstall installs both regardless of version flags, which come from the
    /// last initialization. Example: no new hub firmware, sensors present with new sensor firmware,
    /// force off: only the sensor update runs, giving HubFirmwareUpdated false and
    /// SensorFirmwareUpdated true.
    /// </summary>
    public async Task<UpdateFirmwareResult> UpdateFirmware(
        bool forceReinstall = false,
        Action onRequestHubUpdate = null,
        Action onRequestSensorUpdate = null,
        CancellationToken token = default)
    {
        if (!IsUSBConnected)
            throw new InvalidOperationException($"{this} is not connected via USB");
        if (USBDevice.IsPerformingUSBCommand)
            throw new InvalidOperationException($"{this} is currently performing a USB command");

        UpdateFirmwareResult result = new();

        // Store the current WiFi device IP address, this value will be removed once update is complete
        IPAddress wifiDeviceIp = WiFiDevice?.IPAddress;
        // The start event carries the WiFi address captured before the update; the end event in
        // onFinally reuses it, because the WiFi link may be gone by then.
        onFirmwareUpdate?.Invoke(this, new FirmwareUpdateEventArgs(true, wifiDeviceIp));

        await PerformDeviceCommand(USBDevice, async (device) =>
        {
            IUSBDevice usbDevice = (IUSBDevice)device;
            if (HasNewHubFirmware || forceReinstall)
            {
                onRequestHubUpdate?.Invoke();
                await usbDevice.UpdateHubFirmware(FirmwareFolderPath, token);
                result.HubFirmwareUpdated = true;
            }
            if (HasSensors && (HasNewSensorFirmware || forceReinstall))
            {
                onRequestSensorUpdate?.Invoke();
                await usbDevice.UpdateSensorFirmware(FirmwareFolderPath, token);
                result.SensorFirmwareUpdated = true;
            }
            // Re-initializing the USB link fires its initialized event, which refreshes the
            // version and upgrade properties.
            await device.InitializeDevice();
        },
        () => onFirmwareUpdate?.Invoke(this, new FirmwareUpdateEventArgs(false, wifiDeviceIp)));

        // The WiFi link is re-initialized only if it is attached at this point, and outside the
        // busy-USB scope.
        if (IsWiFiConnected)
            await WiFiDevice.InitializeDevice();

        return result;
    }

    /// <summary>
    /// Results are not returned; they are read afterwards through ScannedWifiNetworks.
    /// </summary>
    public async Task ScanForWifiNetworks(CancellationToken token = default)
    {
        if (!CanConfigureNetwork)
            throw new InvalidOperationException($"{this} cannot scan for WiFi networks");
        if (!IsUSBConnected)
            throw new InvalidOperationException($"{this} is not connected via USB");
        if (USBDevice.IsPerformingUSBCommand)
            throw new InvalidOperationException($"{this} is currently performing a USB command");

        await PerformDeviceCommand(USBDevice, async (device) =>
        {
            await ((IUSBDevice)device).ScanForWifiNetworks(token);
        });
    }

    /// <summary>
    /// ConnectedToNetwork is set only after the write returns. ConnectedToComputer reflects whether
    /// a WiFi connection has been attached to this device by the end of the fixed wait. If the
    /// write throws, the exception propagates and no result is returned.
    /// </summary>
    public async Task<WifiConnectResult> ConnectToWifiNetwork(NetworkConfiguration config, Action onConnectedToNetwork = null, CancellationToken token = default)
    {
        if (!CanConfigureNetwork)
            throw new InvalidOperationException($"{this} cannot scan for WiFi networks");
        if (!IsUSBConnected)
            throw new InvalidOperationException($"{this} is not connected via USB");
        if (USBDevice.IsPerformingUSBCommand)
            throw new InvalidOperationException($"{this} is currently performing a USB command");

        WifiConnectResult result = new();
        await PerformDeviceCommand(USBDevice, async (device) =>
        {
            await ((IUSBDevice)device).WriteDeviceNetworkData(config, token);
            result.ConnectedToNetwork = true;
            onConnectedToNetwork?.Invoke();
            // This wait does not take the cancellation token, so it always lasts the full delay.
            await Task.Delay(WAIT_FOR_WIFI_CONNECTION_DELAY);
            result.ConnectedToComputer = IsWiFiConnected;
        });
        return result;
    }

    /// <summary>
    /// The result built here is replaced by the one AutoWifiConnect returns; the lambda reads
    /// IsWiFiConnected live on each call.
    /// </summary>
    public async Task<WifiConnectResult> AutoConnectToWifiNetwork(
        AutoWifiConnectInput input,
        Action<AutoWifiConnectStatus> report,
        CancellationToken cancellationToken = default)
    {
        if (!CanConfigureNetwork)
            throw new InvalidOperationException($"{this} cannot scan for WiFi networks");
        if (!IsUSBConnected)
            throw new InvalidOperationException($"{this} is not connected via USB");
        if (USBDevice.IsPerformingUSBCommand)
            throw new InvalidOperationException($"{this} is currently performing a USB command");

        WifiConnectResult result = new();
        await PerformDeviceCommand(USBDevice, async (device) =>
        {
            result = await AutoWifiConnect(
                (IUSBDevice)device,
                input,
                report,
                () => IsWiFiConnected,
                Logger,
                cancellationToken);
        });
        return result;
    }

    /// <summary>
    /// Tries each generated configuration in turn: write it over USB, wait, then check whether the
    /// unit has joined over WiFi. The first configuration that leads to a WiFi connection is
    /// returned as AppliedConfig; progress is reported at each stage through report.
    /// </summary>
    private async Task<WifiConnectResult> AutoWifiConnect(
        IUSBDevice device,
        AutoWifiConnectInput input,
        Action<AutoWifiConnectStatus> report,
        Func<bool> isConnected,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        logger.Information("[AutoConnect] Starting process");

        if (!CanConfigureNetwork)
            throw new InvalidOperationException("Device cannot configure network data.");

        // Get scanned networks, if the device doesn't have any. Saves the user from having to scan every time they want to connect
        if (ScannedWifiNetworks.Count() == 0)
        {
            report(new(DeviceWifiConnectionStatus.DEVICE_WIFI_NETWORK_SCAN));
            await device.ScanForWifiNetworks(cancellationToken);
            if (cancellationToken.IsCancellationRequested || isConnected())
                throw new TaskCanceledException();
        }

        // Generate possible valid network configurations
        report(new(DeviceWifiConnectionStatus.DEVICE_GENERATING_CONNECTION_ATTEMPTS));
        // Configurations are built from this device's state and the input; an empty list throws
        // rather than returning a failed result.
        List<NetworkConfiguration> networkConfigs = JalvorixDeviceHelper.GetNetworkConfigsToTry(this, input);
        if (networkConfigs.Count == 0)
        {
            throw new InvalidOperationException("No valid network configurations could be generated.");
        }

        WifiConnectResult result = new();
        // The counter is one-based for the progress text and indexes with i - 1; with three
        // configurations, attempt 2 reports "2 of 3" and uses networkConfigs[1].
        for (int i = 1; i <= networkConfigs.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                throw new TaskCanceledException();

            NetworkConfiguration config = networkConfigs[i - 1];
            // Cancellation is checked only between attempts, before this report.
            report(new(DeviceWifiConnectionStatus.DEVICE_NETWORK_CONNECTING, $"Connection attempt {i} of {networkConfigs.Count}"));
            logger.Information("[AutoConnect] Connection attempt {CurrentAttempt}/{TotalAttempts} with config {NetworkSettings}", i, networkConfigs.Count, config);
            try
            {
                // If DHCP mode is set, we need to set the device to a new IP address on the same subnet as the receiver, 
                // and also regenerate a new gateway, as the old one was calculated using the receiver's IP.
                if (config.DhcpMode == DhcpMode.DHCP_CLIENT_ENABLED)
                {
                    IPAddress deviceIpAddress = await NetworkHelper.GetRandomAvailableIPAddressOnSubnet(config.ReceiverIp);
                    config.DeviceIp = deviceIpAddress;
                    // The gateway is derived from the receiver address, not from the newly picked
                    // device address.
                    config.GatewayIp = NetworkHelper.GetDefaultGatewayIPAddress(config.ReceiverIp);
                }
                // The method below will return if only if a response is received from the device.
                await device.WriteDeviceNetworkData(config, cancellationToken);

                result.ConnectedToNetwork = true;
                logger.Information("[AutoConnect] Network configuration written successfully");
                report(new(DeviceWifiConnectionStatus.DEVICE_NETWORK_CONNECTED));
            }
            catch (Exception e)
            {
                if (e.GetBaseException() is TaskCanceledException taskCanceledException)
                    throw taskCanceledException; // Throw to escape function call
                if (e is USBCommandException usbEx && usbEx.errorCodeType == ErrorCodeTypes.Device)
                    continue; // Continue to next config
            }

            logger.Information("[AutoConnect] Attempt {CurrentAttempt}/{TotalAttempts} completed.", i, networkConfigs.Count);

            // Wait after a successful write to allow the device to connect
            report(new(DeviceWifiConnectionStatus.DEVICE_COMPUTER_CONNECTING));
            // Unlike the wait in ConnectToWifiNetwork, this delay honours the token and throws if
            // cancelled.
            await Task.Delay(WAIT_FOR_WIFI_CONNECTION_DELAY, cancellationToken);

            // Check if the device connects to network, if so, exit. Success!
            if (isConnected())
            {
                logger.Information("[AutoConnect] Connection to computer established! Exiting process");
                report(new(DeviceWifiConnectionStatus.DEVICE_COMPUTER_CONNECTED));
                result.ConnectedToComputer = true;
                result.AppliedConfig = config;
                return result;
            }
            logger.Information("[AutoConnect] Connection to computer was not established. Continuing with next attempt, if any");
        }
        logger.Information("[AutoConnect] Process finished without success");
        // If any write succeeded, failure is reported as not reaching the computer; if none did,
        // as not reaching the network.
        report(new(result.ConnectedToNetwork ? DeviceWifiConnectionStatus.DEVICE_COMPUTER_CONNECTING_FAILURE : DeviceWifiConnectionStatus.DEVICE_NETWORK_CONNECTING_FAILURE));
        return result;
    }

    /// <summary>
    /// Like the other USB commands, this requires a USB connection that is not already running a
    /// command.
    /// </summary>
    public async Task SetSensorsToBoot(CancellationToken token = default)
    {
        if (!IsUSBConnected)
            throw new InvalidOperationException($"{this} is not connected via USB");
        if (USBDevice.IsPerformingUSBCommand)
            throw new InvalidOperationException($"{this} is currently performing a USB command");

        await PerformDeviceCommand(USBDevice, async (device) =>
        {
            await ((IUSBDevice)device).SetSensorsToBoot(token);
        });
    }

    public async Task<string> GenerateLogFile(CancellationToken token = default)
    {
        if (!IsUSBConnected)
            throw new InvalidOperationException($"{this} is not connected via USB");
        if (USBDevice.IsPerformingUSBCommand)
            throw new InvalidOperationException($"{this} is currently performing a USB command");

        // The file name is usb_hub_ followed by the local time formatted as
        // year_month_day-hour_minute_second, placed in LogFilePath.
        string logFilePath = Path.Combine(LogFilePath, $"usb_hub_{DateTime.Now:yyyy_MM_dd-HH_mm_ss}.log");
        if (string.IsNullOrWhiteSpace(logFilePath))
            throw new InvalidOperationException($"{logFilePath} is a valid file path");

        await PerformDeviceCommand(USBDevice, async (device) =>
        {
            await ((IUSBDevice)device).WriteDeviceLog(logFilePath, token);
        });
        // The path is returned after the device has written the log to it.
        return logFilePath;
    }

    /// <summary>
    /// USB is preferred over WiFi; with neither present this throws.
    /// </summary>
    private IDevice GetAnyDevice()
    {
        return (IDevice)USBDevice ?? WiFiDevice ?? throw new NullReferenceException($"No device set for {this}");
    }

    /// <summary>
    /// For a USB target, the override flag makes IsPerformingUSBCommand read true for the whole
    /// command, so the callers' busy checks block overlapping commands. Cancellation and timeout
    /// are unwrapped through GetBaseException, so an AggregateException around a
    /// TaskCanceledException surfaces as that TaskCanceledException. Filters are tried in order, so
    /// a USB error wrapping a timeout is handled as a timeout.
    /// </summary>
    private async Task PerformDeviceCommand(IDevice device, Func<IDevice, Task> command, Action? onFinally = null)
    {
        try
        {
            if (device is IUSBDevice usbDevice)
                usbDevice.SetIsPerformingUSBCommandOverride();
            await command(device);
        }
        catch (Exception exception) when (exception.GetBaseException() is TaskCanceledException taskCanceledException)
        {
            Logger.Information("command was cancelled");
            throw taskCanceledException;
        }
        catch (Exception exception) when (exception.GetBaseException() is TimeoutException timeoutException)
        {
            Logger.Error(timeoutException, "{UsbCommand} timed out for device: {Device}", "command", LogInfo);
            throw timeoutException;
        }
        catch (USBCommandException usbCommandException)
        {
            // The result code and error type are decoded into readable error information for the
            // log before the original exception is rethrown.
            var info = USBErrorCodes.GetErrorInfo(usbCommandException.resultCode, usbCommandException.errorCodeType);
            Logger.Error(usbCommandException, info.ToString(), LogInfo);
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error performing {UsbCommand} for device: {Device}", "command", LogInfo);
            throw;
        }
        finally
        {
            // The flag is cleared before onFinally runs, so a handler of the firmware end event
            // already sees the USB link as idle.
            if (device is IUSBDevice usbDevice)
                usbDevice.ClearIsPerformingUSBCommandOverride();
            onFinally?.Invoke();
        }
    }

    /// <summary>
    /// Internal so a child device can raise this event on its parent.
    /// </summary>
    internal void RaiseOnEmfResidualStateChanged() => onEmfResidualStateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// DisplayNameWithID is empty until the first UpdateDeviceValues call, which the constructor
    /// triggers through AddDeviceType.
    /// </summary>
    public override string ToString() => $"{DisplayNameWithID} ({DeviceName})";
}
