// Stand-in for the device SDK's device interfaces (the SDK is not in this repository): the members
// the Studio runtime uses of a device reached over USB or Wi-Fi, and of the managers that find them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DeviceLibrary.Models;
using Entities.Abstractions.Generics;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.Interfaces
{
    /// <summary>One link (USB or Wi-Fi) to a capture device.</summary>
    public interface IDevice : IInputDevice
    {
        event EventHandler onDeviceIDSet;

        /// <summary>Raised once initialization ends; the argument tells whether it succeeded.</summary>
        event EventHandler<bool> onDeviceInitialized;

        event EventHandler onDeviceStatusUpdate;

        /// <summary>Raised with the new name.</summary>
        event EventHandler<string> onDeviceRenamed;

        bool IsInitializing { get; }
        bool HasInitialized { get; }
        bool InitializedSuccessfully { get; }
        bool IsInBootloaderMode { get; }
        bool HasError { get; }
        DeviceError ErrorType { get; }
        bool SupportsCustomName { get; }
        string HubSerialNumber { get; }
        string HubCpuID { get; }
        string HubProductionAssemblyNumber { get; }

        string GetLogInfo();
        DeviceStatus GetStatus(string firmwareFolderPath);
        string GetStatusMessage(string firmwareFolderPath);
        bool TryGetSensorData(out ComSensorData sensorData);

        bool HasNewFirmware(string firmwareFolderPath);
        bool HasNewHubFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion);
        bool HasNewSensorFirmware(string firmwareFolderPath, out FirmwareVersion latestVersion, out FirmwareVersion currentVersion);
        bool CanUpgradeFirmware(string firmwareFolderPath, out string cannotUpgradeReason);

        Task InitializeDevice();
        Task LoadDeviceName();
        Task RenameDevice(string newName);
    }

    public interface IUSBDevice : IDevice
    {
        bool RequireReboot { get; }
        bool IsPerformingUSBCommand { get; }
        bool CanConfigureNetwork { get; }
        bool SupportsNetworkConfiguration { get; }

        /// <summary>Whether initializing the device also scans for Wi-Fi networks.</summary>
        bool WifiScanOnInitialize { get; set; }

        NetworkConfiguration NetworkConfiguration { get; }
        List<WifiScanData> ScannedWifiNetworks { get; }

        /// <summary>Marks the device busy for a whole command of several USB requests.</summary>
        void SetIsPerformingUSBCommandOverride();
        void ClearIsPerformingUSBCommandOverride();

        Task ScanForWifiNetworks(CancellationToken token);
        Task WriteDeviceNetworkData(NetworkConfiguration configuration, CancellationToken token);
        Task UpdateHubFirmware(string firmwareFolderPath, CancellationToken token);
        Task UpdateSensorFirmware(string firmwareFolderPath, CancellationToken token);
        Task SetSensorsToBoot(CancellationToken token);
        Task WriteDeviceLog(string logFilePath, CancellationToken token);
    }

    public interface IWiFiDevice : IDevice
    {
        event EventHandler onEmfResidualStateChanged;

        IPAddress IPAddress { get; }
        bool HasBadEmfResidualState { get; }
        SensorWifiData SensorWifiData { get; }

        bool IsDeviceServiceCompatible();
    }

    public interface ISmartgloveDevice : IDevice, ISmartgloveInputDevice
    {
    }

    /// <summary>A glove connected through a suit rather than on its own.</summary>
    public interface IIntegratedSmartgloveDevice : ISmartgloveDevice
    {
    }

    public interface ISmartsuitProDevice : IDevice, ISmartsuitProInputDevice
    {
        /// <summary>Raised when a glove is connected to or removed from the suit.</summary>
        event EventHandler<IntegratedSmartgloveSetArgs> onIntegratedSmartgloveSet;

        event EventHandler<bool> onBoostModeChanged;

        IIntegratedSmartgloveDevice ConnectedGloveLeft { get; }
        IIntegratedSmartgloveDevice ConnectedGloveRight { get; }
        bool SupportsBoostMode { get; }
        bool IsBoostModeEnabled { get; }

        Task SetBoostModeEnabled(bool enabled);
        Task KalmanReset();
    }

    /// <summary>Finds devices on one kind of link.</summary>
    public interface IDeviceManager : IReceiver
    {
        event EventHandler<string> onDeviceError;

        IReadOnlyEventList<IDevice> ConnectedDevices { get; }

        Task StartListening();
        Task StopListening();
    }

    public interface IUSBManager : IDeviceManager
    {
        string FirmwareFolderPath { get; }
        string LogFolderPath { get; }
    }

    public interface IWiFiManager : IDeviceManager
    {
        /// <summary>Raised with each frame received from a device.</summary>
        event EventHandler<DataTransportResult<SensorHubFrame>> onDataProcessed;

        /// <summary>Ignores, or again accepts, the device at the address (for example while its firmware is updated).</summary>
        void BlacklistIPAddress(IPAddress address);
        void UnBlacklistIPAddress(IPAddress address);
    }
}
