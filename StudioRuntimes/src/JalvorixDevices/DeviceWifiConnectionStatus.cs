/*
 * Stages of a device's Wi-Fi connection, numbered 0 to 8, each with a user-facing description. The
 * values run from scanning and analysing networks, through joining a network, to connecting to the
 * computer. Values 4 and 7 are the failure states that follow the two connecting steps, 3 and 6.
 */
using System.ComponentModel;

namespace StudioRuntimes.JalvorixDevices
{
    public enum DeviceWifiConnectionStatus
    {
        [Description("Device not connected")]
        DEVICE_NOT_CONNECTED = 0,
        [Description("Scanning for Wi-Fi networks")]
        DEVICE_WIFI_NETWORK_SCAN = 1,
        [Description("Analyzing available Wi-Fi networks")]
        DEVICE_GENERATING_CONNECTION_ATTEMPTS = 2,
        [Description("Connecting to Wi-Fi network")]
        DEVICE_NETWORK_CONNECTING = 3,
        [Description("Device could not connect to Wi-Fi network")]
        DEVICE_NETWORK_CONNECTING_FAILURE = 4,
        [Description("Device connected to Wi-Fi network")]
        DEVICE_NETWORK_CONNECTED = 5,
        [Description("Connecting to computer")]
        DEVICE_COMPUTER_CONNECTING = 6,
        [Description("Device could not connect to your computer via Wi-Fi")]
        DEVICE_COMPUTER_CONNECTING_FAILURE = 7,
        [Description("Device connected via Wi-Fi")]
        DEVICE_COMPUTER_CONNECTED = 8
    }
}
