using System.Reflection;
using DeviceLibrary.Interfaces;
using DeviceLibrary.Models;
using EntityTypes;
using Serilog;
using StudioRuntimes.JalvorixDevices;

namespace Program.Tests.StudioRuntimesDevices;

/// <summary>A unit of the Studio's devices, over a USB link that the test plays.</summary>
public class JalvorixDeviceTests
{
    public interface IUsbGlove : IUSBDevice, ISmartgloveInputDevice
    {
    }

    /// <summary>An initialized USB glove whose hub firmware is at HubMinor; initializing it again raises onDeviceInitialized.</summary>
    public class FakeUsbGlove : DispatchProxy
    {
        public int HubMinor;
        private EventHandler<bool> _initialized;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                case "get_DeviceID": return "glove-1";
                case "get_HasInitialized": return true;
                case "add_onDeviceInitialized": _initialized += (EventHandler<bool>)args[0]; return null;
                case "remove_onDeviceInitialized": _initialized -= (EventHandler<bool>)args[0]; return null;
                case "HasNewHubFirmware":
                    (args[1], args[2]) = (new FirmwareVersion(1, 1, 0), new FirmwareVersion(1, HubMinor, 0));
                    return HubMinor < 1;
                case "InitializeDevice": _initialized?.Invoke(this, true); return Task.CompletedTask;
            }
            var type = method.ReturnType;
            return type == typeof(Task) ? Task.CompletedTask : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    /// <summary>A device already initialized when added gets its new firmware version after the update re-initializes it.</summary>
    [Fact]
    public async Task UpdateFirmware_OnADeviceInitializedWhenAdded_RefreshesItsVersions()
    {
        var usb = DispatchProxy.Create<IUsbGlove, FakeUsbGlove>();
        var device = new JalvorixDevice(new LoggerConfiguration().CreateLogger(), usb, "firmware", "logs");
        Assert.True(device.HasNewHubFirmware);

        ((FakeUsbGlove)(object)usb).HubMinor = 1;
        await device.UpdateFirmware();

        Assert.Equal((false, 1), (device.HasNewHubFirmware, device.CurrentHubVersion.Minor));
    }
}
