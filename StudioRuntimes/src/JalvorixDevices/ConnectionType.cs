/*
 * The two ways a device can connect, each with a display description.
 */
using System.ComponentModel;

namespace StudioRuntimes.JalvorixDevices
{
    public enum ConnectionType
    {
        [Description("USB")] USB,
        [Description("Wi-Fi")] WIFI
    }
}
