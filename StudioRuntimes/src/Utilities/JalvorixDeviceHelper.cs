/*
 * Extension and static helpers for devices: classifying connection type and pairing ability,
 * building the ordered list of network settings to try for automatic Wi‑Fi connection, checking
 * that a left and right smartglove share a hub, and choosing status and display text.
 * GetNetworkConfigsToTry ranks host interfaces with GetNetworkInterfaceScore, which uses
 * FavoredIpRanges, and ranks scanned networks with GetRsiBandPriority. The remaining helpers stand
 * alone and read only the device passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using StudioRuntimes.Managers;
using Entities;
using Entities.Connection;
using Entities.Extensions;
using EntityTypes;

namespace StudioRuntimes.Utilities
{
    public static class JalvorixDeviceHelper
    {
        /// <summary>
        /// Compared as an uppercase hexadecimal string in IsSANESmartglove, since the device
        /// reports its assembly number as text.
        /// </summary>
        internal const uint SMARTGLOVE_SANE_PROD_ASSY = 60200000u;

        internal static StudioRuntimes.JalvorixDevices.ConnectionType GetConnectionType(this IDevice device)
        {
            // The Wi‑Fi check comes first, so a device implementing both interfaces counts as
            // Wi‑Fi; one implementing neither throws.
            return (device is IWiFiDevice) ? JalvorixDevices.ConnectionType.WIFI : (device is IUSBDevice) ? JalvorixDevices.ConnectionType.USB : throw new NotImplementedException(device.GetType().ToString());
        }

        public static bool CanPairToActor(this InputDeviceTypes inputDeviceType)
        {
            // Input device types not listed here throw rather than default to false.
            return inputDeviceType switch
            {
                InputDeviceTypes.SMARTGLOVES => true,
                InputDeviceTypes.SNUITSUIT => true,
                InputDeviceTypes.SMARTGLOVE_TRU => true,
                InputDeviceTypes.SMARTGLOVE_SANE => true,
                InputDeviceTypes.STRETCH_SNUITSUIT => false,
                InputDeviceTypes.BARE_HUB => false,
                _ => throw new NotImplementedException(inputDeviceType.ToString())
            };
        }

        internal static int GetRsiBandPriority(this RsiBandType band)
        {
            // Higher values sort first under OrderByDescending, so 5 GHz is tried before 2.4 GHz,
            // then unknown, then any other band.
            return band switch
            {
                RsiBandType.BAND_5GHZ => 3,
                RsiBandType.BAND_2_4GHZ => 2,
                RsiBandType.BAND_UNKNOWN => 1,
                _ => 0
            };
        }

        /// <summary>
        /// Scores are zero or negative and the list is sorted descending, so a less negative score
        /// sorts earlier.
        /// </summary>
        internal static int GetNetworkInterfaceScore(this System.Net.NetworkInformation.NetworkInterface networkInterface)
        {
            int score = 0;
            var firstLocalIPv4 = Entities.Connection.NetworkHelper.GetFirstLocalIPv4(networkInterface);
            bool inFavoredRange = false;
            for (int index = 0; index < FavoredIpRanges.Count; ++index)
            {
                if (FavoredIpRanges[index].Contains(firstLocalIPv4))
                {
                    score -= index;
                    inFavoredRange = true;
                    // The first matching range wins, so earlier list entries take precedence.
                    break;
                }
            }

            if (!inFavoredRange)
                score -= 10;
            return score;
        }

        internal static List<NetworkConfiguration> GetNetworkConfigsToTry(
            this StudioRuntimes.JalvorixDevices.IJalvorixDevice device,
            StudioRuntimes.JalvorixDevices.AutoWifiConnectInput input)
        {
            List<NetworkConfiguration> networkConfigurations = new List<NetworkConfiguration>();
            // DHCP-enabled settings are generated before DHCP-disabled ones, so the whole list
            // tries DHCP first.
            DhcpMode[] dhcpModeArray = new DhcpMode[2]
            {
                DhcpMode.DHCP_CLIENT_ENABLED,
                DhcpMode.DHCP_CLIENT_DISABLED
            };
            // Interfaces without an IPv4 address are dropped before scoring, so the score never
            // sees a null address; OrderByDescending is stable, so equal scores keep the helper's
            // order.
            var networkInterfaces = Entities.Connection.NetworkHelper.GetAllValidNetworkInterfaces().Where(x => !Entities.Connection.NetworkHelper.IsVirtualNetworkInterface(x))
                .Where(x => Entities.Connection.NetworkHelper.GetFirstLocalIPv4(x) != null).OrderByDescending(x => x.GetNetworkInterfaceScore()).ToList();
            if (networkInterfaces.Count == 0)
            {
                throw new InvalidOperationException("No valid network interfaces found");
            }

            // Only scanned networks with the requested SSID are kept, best band first; the cast
            // requires each WifiScanData to implement IWifiNetworkData or ToList throws
            // InvalidCastException.
            List<IWifiNetworkData> wifiNetworks = ((IEnumerable<object>)device.ScannedWifiNetworks
                .Where<WifiScanData>(x => x.SSID == input.SSID)
                .OrderByDescending<WifiScanData, int>(x => x.RsiBand.GetRsiBandPriority()))
                .Cast<IWifiNetworkData>().ToList<IWifiNetworkData>();
            if (wifiNetworks.Count == 0)
            {
                // With no scan match, two WPA2-PSK guesses are used: unknown band first, then 2.4
                // GHz.
                wifiNetworks.Add(new WifiNetworkData(input.SSID, RsiBandType.BAND_UNKNOWN,
                    SecurityType.WPA2_PSK));
                wifiNetworks.Add(new WifiNetworkData(input.SSID, RsiBandType.BAND_2_4GHZ,
                    SecurityType.WPA2_PSK));
            }

            // Produces 2 × networks × interfaces entries. Example: one matching network and two
            // interfaces give four: DHCP on with interface 1 then 2, then DHCP off with interface
            // 1 then 2.
            foreach (DhcpMode dhcpMode in dhcpModeArray)
            {
                foreach (IWifiNetworkData wifiNetworkData in wifiNetworks)
                {
                    foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in networkInterfaces)
                    {
                        NetworkConfiguration networkConfiguration = new NetworkConfiguration()
                        {
                            SSID = input.SSID,
                            Password = input.Password,
                            ReceiverPort = input.ReceiverPort,
                            ReceiverIp = Entities.Connection.NetworkHelper.GetFirstLocalIPv4(networkInterface),
                            RsiBand = wifiNetworkData.RsiBand,
                            SecurityType = wifiNetworkData.SecurityType,
                            DhcpMode = dhcpMode
                        };
                        networkConfigurations.Add(networkConfiguration);
                    }
                }
            }

            if (networkConfigurations.Count == 0)
                throw new InvalidOperationException("Could not generate any network configurations to try");
            return networkConfigurations;
        }

        public static bool HasInvalidSmartglovesPair(
            this StudioRuntimes.JalvorixDevices.IJalvorixDevice telridexDevice,
            out StudioRuntimes.JalvorixDevices.IJalvorixDevice sgLeft,
            out StudioRuntimes.JalvorixDevices.IJalvorixDevice sgRight)
        {
            // Both outs start null; if the left glove is missing, sgRight stays null.
            sgLeft = null;
            sgRight = null;
            // Short-circuits to false when either glove is missing, so only a complete pair is
            // compared.
            return telridexDevice.TryGetChildInputDevice(InputDevices.SMARTGLOVE_LEFT,
                       out sgLeft) && telridexDevice.TryGetChildInputDevice(InputDevices.SMARTGLOVE_RIGHT, out sgRight) &&
                   IsInvalidSmartglovesPair(sgLeft, sgRight);
        }

        public static bool IsInvalidSmartglovesPair(
            StudioRuntimes.JalvorixDevices.IJalvorixDevice sgLeft,
            StudioRuntimes.JalvorixDevices.IJalvorixDevice sgRight)
        {
            // Both arguments must be non-null and on the expected side, or this throws before
            // comparing.
            if (sgLeft == null)
                throw new ArgumentNullException(nameof(sgLeft));
            if (sgLeft.InputDevice != InputDevices.SMARTGLOVE_LEFT)
                throw new InvalidOperationException(string.Format("{0} is input device {1}, expected {2}",
                    nameof(sgLeft), sgLeft.InputDevice, InputDevices.SMARTGLOVE_LEFT));
            if (sgRight == null)
                throw new ArgumentNullException(nameof(sgRight));
            if (sgRight.InputDevice != InputDevices.SMARTGLOVE_RIGHT)
                throw new InvalidOperationException(string.Format("{0} is input device {1}, expected {2}",
                    nameof(sgRight), sgRight.InputDevice, InputDevices.SMARTGLOVE_RIGHT));
            // A pair is invalid when the two gloves report different hub serial numbers.
            return sgLeft.HubSerialNumber != sgRight.HubSerialNumber;
        }

        public static bool IsInvalidSmartglovesPair(ISmartgloveDevice sgLeft, ISmartgloveDevice sgRight)
        {
            // Same test without the null and side checks of the other overload.
            return sgLeft.HubSerialNumber != sgRight.HubSerialNumber;
        }

        public static bool IsSANESmartglove(this StudioRuntimes.JalvorixDevices.IJalvorixDevice device)
        {
            // Requires both the generic input device type and the matching assembly number.
            return device.InputDeviceGeneric == InputDevices.SMARTGLOVE_SANE &&
                   device.HubProductionAssemblyNumber == SMARTGLOVE_SANE_PROD_ASSY.ToString("X");
        }

        public static string GetDeviceConnectionChangedMessage(
            this StudioRuntimes.JalvorixDevices.IJalvorixDevice device,
            bool deviceAdded,
            StudioRuntimes.JalvorixDevices.ConnectionType connectionType)
        {
            return JalvorixDeviceHelper.GetDeviceConnectionChangedMessage(device.DisplayName, deviceAdded, connectionType);
        }

        public static string GetDeviceConnectionChangedMessage(
            string deviceName,
            bool deviceAdded,
            StudioRuntimes.JalvorixDevices.ConnectionType connectionType)
        {
            // Example: name "Glove", added true gives "Glove connected via " followed by the
            // connection type's description.
            return deviceName + " " + (deviceAdded ? "connected via" : "disconnected from") + " " +
                   connectionType.GetDescription();
        }

        public static bool GetShowStatusMessage(this StudioRuntimes.JalvorixDevices.IJalvorixDevice device)
        {
            // A null device or a blank message always hides the status.
            if (string.IsNullOrWhiteSpace(device?.StatusMessage))
                return false;
            switch (device.Status)
            {
                case DeviceStatus.DORMANT:
                case DeviceStatus.UPDATING_COMPONENT:
                case DeviceStatus.READY_TO_RECEIVE_SENSOR_DATA:
                    return true;
                case DeviceStatus.UNKNOWN:
                case DeviceStatus.INITIALIZING:
                case DeviceStatus.UPDATING_COMPONENT_READY_TO_REBOOT:
                    return false;
                default:
                    // Any status not listed, including ones added later, shows the message.
                    return true;
            }
        }

        public static bool IsDeviceLoading(
            this StudioRuntimes.JalvorixDevices.IJalvorixDevice device)
        {
            // A null device gives a null status and so counts as not loading.
            DeviceStatus? status = device?.Status;
            if (status.HasValue)
            {
                switch (status.GetValueOrDefault())
                {
                    case DeviceStatus.UPDATING_COMPONENT:
                    case DeviceStatus.UPDATING_COMPONENT_READY_TO_REBOOT:
                        return true;
                }
            }

            return false;
        }

        public static string GetDisplayName(
            this IInputDevice inputDevice,
            IJalvorixDeviceManager deviceManager,
            bool includeDeviceID = true)
        {
            StudioRuntimes.JalvorixDevices.IJalvorixDevice jalvorixDevice = inputDevice as StudioRuntimes.JalvorixDevices.IJalvorixDevice;
            // A direct cast is tried first, then the manager lookup, which is skipped when no
            // manager is passed.
            if (jalvorixDevice != null || deviceManager != null && deviceManager.TryGetJalvorixDevice(inputDevice, out jalvorixDevice))
            {
                if (!includeDeviceID)
                    return jalvorixDevice.DisplayName;
                return jalvorixDevice.DisplayNameWithID;
            }

            // Falls back to the library's naming when the device is not a Jalvorix device.
            return DeviceLibraryHelper.GetDeviceDisplayName(inputDevice, includeDeviceID);
        }

        /// <summary>
        /// List order is priority: the index is subtracted in GetNetworkInterfaceScore, so earlier
        /// ranges score higher.
        /// </summary>
        private static readonly List<IPAddressRange> FavoredIpRanges = new List<IPAddressRange>()
        {
            new IPAddressRange("192.168.0.0", "192.168.0.16"),
            new IPAddressRange("10.0.0.0", "10.0.0.8"),
            new IPAddressRange("172.16.0.0", "172.16.0.12")
        };
    }
}
