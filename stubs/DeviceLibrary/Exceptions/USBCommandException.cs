// Stand-in for the device SDK's USBCommandException (the SDK is not in this repository): a USB command
// the device answered with an error code.
using System;

namespace DeviceLibrary.Exceptions
{
    /// <summary>Which side reported the error code.</summary>
    public enum ErrorCodeTypes
    {
        Device,
    }

    public class USBCommandException : Exception
    {
        public USBCommandException(int resultCode, ErrorCodeTypes errorCodeType, string message) : base(message)
        {
            this.resultCode = resultCode;
            this.errorCodeType = errorCodeType;
        }

        public readonly int resultCode;
        public readonly ErrorCodeTypes errorCodeType;
    }
}
