/*
 * Declares what one capture unit offers to callers. Events report changes to its connections,
 * initialization, firmware and residual state. Read-only properties give its status, firmware
 * versions, names and capability flags. Asynchronous methods carry out commands such as renaming,
 * firmware updates, Wi-Fi scanning and connection, and log generation, each taking an optional
 * cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace StudioRuntimes.JalvorixDevices;

/// <summary>
/// One physical capture unit, reached over USB, Wi-Fi or both (see <see cref="JalvorixDevice"/>).
/// </summary>
public interface IJalvorixDevice : IInputDevice, IDisposable
{
    event EventHandler onDeviceUpdated;
    /// <summary>
    /// These four events pass a ConnectionType as their argument, so a handler can tell which kind
    /// of connection the change concerns.
    /// </summary>
    event EventHandler<ConnectionType> onDeviceIDSet;
    event EventHandler<ConnectionType> onDeviceInitialized;
    event EventHandler<ConnectionType> onDeviceTypeAdded;
    event EventHandler<ConnectionType> onDeviceTypeRemoved;
    event EventHandler<FirmwareUpdateEventArgs> onFirmwareUpdate;
    event EventHandler onEmfResidualStateChanged;

    IUSBDevice USBDevice { get; }
    IWiFiDevice WiFiDevice { get; }
    /// <summary>
    /// This is the only settable member. The child list below is get-only, yet the list it returns
    /// can still be changed by anyone holding it.
    /// </summary>
    IJalvorixDevice ParentDevice { get; set; }
    List<IJalvorixDevice> ChildDevices { get; }

    /// <summary>
    /// The typed as well as the generic input-device values are exposed, so callers can match
    /// either form.
    /// </summary>
    InputDevices InputDevice { get; }
    InputDevices InputDeviceGeneric { get; }
    InputDeviceTypes InputDeviceType { get; }

    DeviceStatus Status { get; }
    DeviceError ErrorType { get; }

    FirmwareVersion CurrentHubVersion { get; }
    FirmwareVersion LatestHubVersion { get; }
    FirmwareVersion CurrentSensorVersion { get; }
    FirmwareVersion LatestSensorVersion { get; }

    string DeviceName { get; }
    string DisplayName { get; }
    string DisplayNameWithID { get; }
    string DeviceTypeName { get; }
    string LogInfo { get; }
    string HubSerialNumber { get; }
    string HubCpuID { get; }
    string HubProductionAssemblyNumber { get; }
    string StatusMessage { get; }
    string CannotUpgradeFirmwareReason { get; }

    bool HasAnyConnection { get; }
    bool IsUSBConnected { get; }
    bool IsWiFiConnected { get; }
    bool HasSensors { get; }
    bool HasWifiSensorData { get; }
    bool IsInitializing { get; }
    bool HasInitialized { get; }
    bool InitializedSuccessfully { get; }
    bool RequiresReboot { get; }
    bool IsPerformingUSBCommand { get; }
    bool IsInBootloaderMode { get; }
    bool HasError { get; }
    bool HasNewFirmware { get; }
    bool HasNewHubFirmware { get; }
    bool HasNewSensorFirmware { get; }
    bool CanUpgradeFirmware { get; }
    bool SupportsCustomName { get; }
    bool SupportsBoostMode { get; }
    bool IsBoostModeEnabled { get; }
    bool HasBadEmfResidualState { get; }
    bool CanConfigureNetwork { get; }
    bool SupportsNetworkConfiguration { get; }
    NetworkConfiguration NetworkConfiguration { get; }
    List<WifiScanData> ScannedWifiNetworks { get; }

    /// <summary>
    /// Returns the connection-specific device object for the given ConnectionType.
    /// </summary>
    IDevice GetDeviceType(ConnectionType type);
    bool HasDevice(IDevice device);
    Task RenameDevice(string newName);
    Task SetBoostModeEnabled(bool enabled);
    IMCUSensorData[] GetIMUSensorData();
    /// <summary>
    /// Follows the Try pattern: the bool result tells whether childDevice holds a match.
    /// </summary>
    bool TryGetChildInputDevice(InputDevices inputDevice, out IJalvorixDevice childDevice);
    /// <summary>
    /// All parameters except the token have defaults. The two callbacks default to null, so callers
    /// may leave them out.
    /// </summary>
    Task<UpdateFirmwareResult> UpdateFirmware(bool forceReinstall = false, Action onRequestHubUpdate = null, Action onRequestSensorUpdate = null, CancellationToken token = default);
    Task ScanForWifiNetworks(CancellationToken token = default);
    Task<WifiConnectResult> ConnectToWifiNetwork(NetworkConfiguration config, Action onConnectedToNetwork = null, CancellationToken token = default);
    /// <summary>
    /// The report callback receives AutoWifiConnectStatus values while the attempt runs. The final
    /// WifiConnectResult comes from the task.
    /// </summary>
    Task<WifiConnectResult> AutoConnectToWifiNetwork(AutoWifiConnectInput input, Action<AutoWifiConnectStatus> report, CancellationToken cancellationToken = default);
    Task SetSensorsToBoot(CancellationToken token = default);
    Task<string> GenerateLogFile(CancellationToken token = default);
}
