/*
 * Static helpers for IPv4 addressing and for the machine's network interfaces. The address
 * extensions treat the first three bytes as the subnet and the last byte as the host value, so the
 * gateway, fallback and free-address helpers all rebuild an address through
 * GetIPAddressWithHostValue. Interface queries start from GetAllValidNetworkInterfaces, which
 * keeps adapters that are up and not loopback, and then read IPv4 unicast or gateway addresses
 * from them. Virtual adapters are recognised by name keywords or MAC prefix, and
 * GetMostReliableMAC uses those checks to pick a physical Ethernet MAC, falling back to Wi-Fi.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace Entities.Connection
{
    public static class NetworkHelper
    {
        public const int DEFAULT_GATEWAY_HOST_VALUE = 1;
        /// <summary>
        /// Milliseconds, as passed to Ping.SendPingAsync.
        /// </summary>
        public const int DEFAULT_PING_TIMEOUT = 1000;
        /// <summary>
        /// Range searched for a free host byte; Random.Next excludes its upper bound, so with these
        /// defaults the candidates are 101 to 254.
        /// </summary>
        public const int AVAILABLE_IP_HOST_VALUE_MIN = 101;
        public const int AVAILABLE_IP_HOST_VALUE_MAX = 255;
        /// <summary>
        /// Host byte returned when no free address is found after all attempts.
        /// </summary>
        public const int AVAILABLE_IP_HOST_VALUE_FALLBACK = 128;
        public const int DEFAULT_AVAILABLE_IP_ADDRESS_ATTEMPTS = 10;
       
        /// <summary>
        /// Together with GetMaxPortValue this gives the full 16-bit port range, 0 to 65535, with
        /// both ends accepted by IsPortInValidRange.
        /// </summary>
        public static int GetMinPortValue()
        {
            return 0;
        }

        public static int GetMaxPortValue()
        {
            return 65535;
        }

        public static bool IsPortInValidRange(int value)
        {
            return value >= GetMinPortValue() && value <= GetMaxPortValue();
        }
        #region Public Extensions

        public static int ConvertToInt(this IPAddress ipAddress)
        {
            var ipBytes = ipAddress.GetAddressBytes();
            return (ipBytes[0] << 24) | (ipBytes[1] << 16) | (ipBytes[2] << 8) | (ipBytes[3]);
        }

        public static bool SameSubnetAs(this IPAddress ipAddress, IPAddress otherIpAddress)
        {
            if (ipAddress.AddressFamily != otherIpAddress.AddressFamily)
            {
                return false;
            }

            var ipBytes = ipAddress.GetAddressBytes();
            var otherIpBytes = otherIpAddress.GetAddressBytes();
          
            return ipBytes[0] == otherIpBytes[0] && ipBytes[1] == otherIpBytes[1]
                && ipBytes[2] == otherIpBytes[2];
        }

        public static int GetHostValue(this IPAddress ipAddress)
        {
            var ipBytes = ipAddress.GetAddressBytes();
            return ipBytes[3];
        }

        public static IPAddress GetIPAddressWithHostValue(this IPAddress ipAddress, int hostValue)
        {
            var ipBytes = ipAddress.GetAddressBytes();
            // unchecked wraps values outside 0 to 255 instead of throwing: 300 becomes 44 and -1
            // becomes 255.
            ipBytes[3] = unchecked((byte)hostValue);
            return new IPAddress(ipBytes);
        }

        public static IPAddress GetFallbackHostValueOnSubnet(this IPAddress ipAddress)
        {
            return ipAddress.GetIPAddressWithHostValue(AVAILABLE_IP_HOST_VALUE_FALLBACK);
        }

        public static IPAddress GetDefaultGatewayIPAddress(this IPAddress ipAddress)
        {
            return ipAddress.GetIPAddressWithHostValue(DEFAULT_GATEWAY_HOST_VALUE);
        }

        /// <summary>
        /// Pings random host bytes on this address's subnet and returns the first one that does not
        /// answer, trying at most attempts times with one Ping instance reused after each await. If
        /// every probe gets a successful reply, the fallback host is returned without being probed
        /// itself.
        /// </summary>
        public static async Task<IPAddress> GetRandomAvailableIPAddressOnSubnet(this IPAddress ipAddress, 
                                                                                int attempts = DEFAULT_AVAILABLE_IP_ADDRESS_ATTEMPTS,
                                                                                int pingTimeout = DEFAULT_PING_TIMEOUT, 
                                                                                int minHostValue = AVAILABLE_IP_HOST_VALUE_MIN,
                                                                                int maxHostValue = AVAILABLE_IP_HOST_VALUE_MAX)
        {
            var pingSender = new Ping();
            var random = new Random();

            for (int i = 0; i < attempts; i++)
            {
                var deviceIp = ipAddress.GetIPAddressWithHostValue(random.Next(minHostValue, maxHostValue));

                try
                {
                    var reply = await pingSender.SendPingAsync(deviceIp, pingTimeout);
                    // Any status other than Success, such as TimedOut, counts as a free address.
                    if (reply.Status != IPStatus.Success)
                    {
                        return deviceIp;
                    }
                }
                catch (Exception)
                {
                    //No one responded with a pong. An unreturned ping is also considered success.
                    return deviceIp;
                }
            }

            // Also reached at once when attempts is zero or negative.
            return ipAddress.GetIPAddressWithHostValue(AVAILABLE_IP_HOST_VALUE_FALLBACK);
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the first up adapter of the given type, in
        /// enumeration order, or null when there is none.
        /// </summary>
        public static IPAddress GetLocalIPv4(NetworkInterfaceType type)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType == type && x.OperationalStatus == OperationalStatus.Up)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)?.FirstOrDefault()?.Address;
        }

        /// <summary>
        /// Can get wrong values if client is connected to VPN
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<IPAddress> GetAllLocalIPv4()
        {
            // Flattens the IPv4 unicast addresses of every valid adapter, so a host with both
            // Wi-Fi and Ethernet up yields several.
            return GetAllValidNetworkInterfaces().SelectMany(x => GetAllNetworkInterfaceLocalIPv4(x));
        }

        /// <summary>
        /// Can get wrong values if client is connected to VPN
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<IPAddress> GetDefaultGateways()
        {
            // Evaluated lazily, so the interfaces are read when the result is enumerated, not when
            // this is called; null gateway entries and non-IPv4 gateways are dropped.
            return GetAllValidNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties()?.GatewayAddresses)
                .Select(g => g?.Address)
                .Where(a => a != null)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Can get wrong values if client is connected to VPN
        /// </summary>
        /// <returns></returns>
        public static IPAddress GetDefaultGateway()
        {
            return GetDefaultGateways()?.FirstOrDefault();
        }

        /// <summary>
        /// Only loopback and down adapters are dropped; virtual adapters stay, and
        /// IsVirtualNetworkInterface is the separate check for them.
        /// </summary>
        public static IEnumerable<NetworkInterface> GetAllValidNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces() //Will get all envents adapter, Wifi, VPN, ...
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        public static IEnumerable<IPAddress> GetAllNetworkInterfaceLocalIPv4(this NetworkInterface ni)
        {
            // Skips null entries and keeps only IPv4 addresses.
            return ni.GetIPProperties().UnicastAddresses.Where(a => a != null && a.Address.AddressFamily == AddressFamily.InterNetwork).Select(x => x.Address);
        }

        public static IPAddress GetFirstLocalIPv4(this NetworkInterface ni)
        {
            return ni.GetAllNetworkInterfaceLocalIPv4()?.FirstOrDefault();
        }

        public static bool IsVirtualNetworkInterface(this NetworkInterface networkInterface)
        {
            return KnownVirtualName(networkInterface) || KnownVirtualMACPrefix(networkInterface);
        }

        /// <summary>
        /// Case-insensitive substring match, so names such as "VMware Network Adapter VMnet8" or
        /// "Office VPN" count as virtual.
        /// </summary>
        public static bool KnownVirtualName(string name)
        {
            var normalizedName = name.ToLower();
            return normalizedName.Contains("virtual") ||
                   normalizedName.Contains("vmware") ||
                   normalizedName.Contains("vpn") ||
                   normalizedName.Contains("parallels");
        }

        public static bool KnownVirtualName(this NetworkInterface networkInterface)
        {
            return NetworkHelper.KnownVirtualName(networkInterface.Name);
        }

        /// <summary>
        /// Expects uppercase hex without separators, the form PhysicalAddress.ToString produces,
        /// because the set lookup is case-sensitive. Strings shorter than six characters, the empty
        /// string included, return false.
        /// </summary>
        public static bool KnownVirtualMACPrefix(string mac)
        {
            if(mac.Length < 6)
            {
                return false;
            }

            //FROM https://netdisc.com/OUI-List.aspx
            var MAC_PREFIXES_TO_EXCLUDE = new HashSet<string>()
            {
                "000569", //VMware Workstation and Server
                "000C29", //VMware Fusion, Player, Server, Workstation  #THERE ARE SOME REPEATED ENTRIES
                "005056", //VMware Workstation and Server  #THERE ARE SOME REPEATED ENTRIES
                "001C42", //Parallels
                "0003FF", //Microsoft Hyper-V, Virtual Server, Virtual PC,  #THERE ARE SOME REPEATED ENTRIES
                "000F4B", //Virtual Iron 4-   #THERE ARE SOME REPEATED ENTRIES
                "00163E", //Oracle VirtualBox, Oracle Xen, Parallels,   #THERE ARE SOME REPEATED ENTRIES
                "080027", //Oracle VirtualBox
                "001307", "0013BE", "0021F6", "00240B", "00A0B1", "00E0C8", "545200", "18922C",  "3CF392", "0A0027"
            };

            // The first six hex characters are the first three bytes of the MAC.
            var lowMac = mac.Substring(0, 6);
            return MAC_PREFIXES_TO_EXCLUDE.Contains(lowMac);
        }

        public static bool KnownVirtualMACPrefix(this NetworkInterface networkInterface)
        {
            return NetworkHelper.KnownVirtualMACPrefix(networkInterface.GetPhysicalAddress().ToString());
        }

        /// <summary>
        /// Scans every adapter, including down ones, and skips those without a full MAC or with a
        /// virtual name or prefix. The first Ethernet-family adapter wins, otherwise the first
        /// Wi-Fi one, otherwise the result is null. The optional logger gets one line for each
        /// adapter with a full MAC, marking the chosen and the ignored ones.
        /// </summary>
        public static string GetMostReliableMAC(Action<object> logger = null)
        {
            string ethernetMAC = null;
            string wifiMAC = null;

            //https://stackoverflow.com/questions/52919879/how-to-detects-virtual-interfaces-from-net

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                var mac = ni.GetPhysicalAddress().ToString();
                // Twelve hex characters make a six-byte MAC; adapters that report an empty or
                // shorter address are skipped without logging.
                if (!(string.IsNullOrWhiteSpace(mac) || mac.Length < 12))
                {
                    var type = ni.NetworkInterfaceType;

                    bool isVirtual = NetworkHelper.KnownVirtualName(ni.Name) || NetworkHelper.KnownVirtualMACPrefix(mac);
                    if (isVirtual)
                    {
                        logger?.Invoke($"{ni.Name}: Type: {ni.NetworkInterfaceType} MAC: {ni.GetPhysicalAddress()} <----- VIRTUAL (IGNORE)");
                        continue;
                    }

                    // Only the first match of each kind is kept; a later Ethernet or Wi-Fi adapter
                    // falls through to the plain log line.
                    if (ethernetMAC == null && (type == NetworkInterfaceType.Ethernet3Megabit || type == NetworkInterfaceType.FastEthernetFx || type == NetworkInterfaceType.FastEthernetT || type == NetworkInterfaceType.Ethernet || type == NetworkInterfaceType.GigabitEthernet))
                    {
                        logger?.Invoke($"{ni.Name}: Type: {ni.NetworkInterfaceType} MAC: {ni.GetPhysicalAddress()} <----- THIS ETHERNET");
                        ethernetMAC = mac;
                    }
                    else if (wifiMAC == null && type == NetworkInterfaceType.Wireless80211)
                    {
                        logger?.Invoke($"{ni.Name}: Type: {ni.NetworkInterfaceType} MAC: {ni.GetPhysicalAddress()} <----- THIS WIFI");
                        wifiMAC = mac;
                    }
                    else
                    {
                        logger?.Invoke($"{ni.Name}: Type: {ni.NetworkInterfaceType} MAC: {ni.GetPhysicalAddress()}");
                    }
                }
            }

            // Ethernet is preferred over Wi-Fi.
            return ethernetMAC ?? wifiMAC ?? null;
        }

        #endregion
    }
}
