// Stand-in for the device SDK's helpers (the SDK is not in this repository). What a device is, and
// how it is named, is worked out from the input-device interfaces and product ids the Studio's own
// code gives its devices; reading firmware files needs the SDK and is not supported.
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary.Models;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace DeviceLibrary.Helpers
{
    public static class DeviceLibraryHelper
    {
        /// <summary>Product ids of the face capture app (streaming, and recording on the phone).</summary>
        private static readonly int[] s_faceCaptureProductIds = { -462091950, -1256824321 };

        /// <summary>
        /// The model of a device. This stand-in knows one model per kind; the specific answer tells a
        /// glove's side, the generic one does not.
        /// </summary>
        public static InputDevices GetInputDevice(this IInputDevice device, bool specific)
        {
            return device switch
            {
                ISmartgloveInputDevice when !specific => InputDevices.Smartgloves,
                ISmartgloveInputDevice glove => glove.IsRight ? InputDevices.SMARTGLOVE_RIGHT : InputDevices.SMARTGLOVE_LEFT,
                ISmartsuitProInputDevice => InputDevices.JalvorixSmartsuitProII,
                _ => throw new NotSupportedException($"Unknown input device {device?.GetType().Name} (product {device?.ProductID})."),
            };
        }

        /// <summary>The kind of device, as it pairs to an actor.</summary>
        public static InputDeviceTypes GetInputDeviceType(this IInputDevice device)
        {
            return device switch
            {
                ISmartgloveInputDevice glove => glove.IsRight ? InputDeviceTypes.SmartglovesRight : InputDeviceTypes.SmartglovesLeft,
                ISmartsuitProInputDevice => InputDeviceTypes.BodyCaptureProfessional,
                not null when s_faceCaptureProductIds.Contains(device.ProductID) => InputDeviceTypes.FaceCapture,
                _ => InputDeviceTypes.Unknown,
            };
        }

        public static string GetInputDeviceTypeDisplayName(this IInputDevice device)
        {
            return GetInputDeviceType(device) switch
            {
                InputDeviceTypes.BodyCaptureProfessional => "Body Capture",
                InputDeviceTypes.SmartglovesLeft or InputDeviceTypes.SmartglovesRight => "Smartgloves",
                InputDeviceTypes.FaceCapture => "Face Capture",
                _ => "Unknown device",
            };
        }

        /// <summary>The name of the device's model; the specific name also tells a glove's side.</summary>
        public static string GetInputDeviceDisplayName(this IInputDevice device, bool specific)
        {
            var inputDevice = GetInputDevice(device, specific);
            return inputDevice switch
            {
                InputDevices.SMARTGLOVE_LEFT => specific ? "Smartglove (left)" : "Smartglove",
                InputDevices.SMARTGLOVE_RIGHT => specific ? "Smartglove (right)" : "Smartglove",
                InputDevices.Smartgloves => "Smartglove",
                _ => "Smartsuit Pro",
            };
        }

        /// <summary>The name to show for a device, for example "Smartglove (left) 1234".</summary>
        public static string GetDeviceDisplayName(this IInputDevice device, bool includeDeviceID)
        {
            string name = device is ISmartgloveInputDevice or ISmartsuitProInputDevice
                ? GetInputDeviceDisplayName(device, true)
                : GetInputDeviceTypeDisplayName(device);
            return includeDeviceID && !string.IsNullOrWhiteSpace(device.DeviceID) ? $"{name} {device.DeviceID}" : name;
        }

        public static IMCUSensorData[] ToIMCUSensorData(IEnumerable<IMCUSensorData> sensors) => sensors?.ToArray() ?? Array.Empty<IMCUSensorData>();

        public static FirmwareVersion GetFirmwareVersion(string firmwareFolderPath, string firmwareFileName) =>
            throw new NotSupportedException($"Reading the version of {firmwareFileName} needs the device SDK, which this build does not have.");

        public static FirmwareVersion GetLatestAvailableCoilFirmwareVersion(string firmwareFolderPath) =>
            throw new NotSupportedException("Reading firmware files needs the device SDK, which this build does not have.");

        public static FirmwareVersion GetLatestSmartgloveFirmwareVersion(string firmwareFolderPath) =>
            throw new NotSupportedException("Reading firmware files needs the device SDK, which this build does not have.");
    }

    /// <summary>What a USB error code means.</summary>
    public static class USBErrorCodes
    {
        public static USBErrorInfo GetErrorInfo(int resultCode, DeviceLibrary.Exceptions.ErrorCodeTypes errorCodeType) =>
            new USBErrorInfo(resultCode, errorCodeType);
    }

    public readonly struct USBErrorInfo
    {
        public USBErrorInfo(int resultCode, DeviceLibrary.Exceptions.ErrorCodeTypes errorCodeType)
        {
            ResultCode = resultCode;
            ErrorCodeType = errorCodeType;
        }

        public int ResultCode { get; }
        public DeviceLibrary.Exceptions.ErrorCodeTypes ErrorCodeType { get; }

        /// <summary>A log message template with one property, the device.</summary>
        public override string ToString() => $"USB command failed with {ErrorCodeType} error code {ResultCode} for device {{Device}}";
    }
}
