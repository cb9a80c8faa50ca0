/*
 * Carries a device and the version, application type and pairing flag reported with a connection
 * update.
 */
using System;
using System.Net;

namespace Entities.Abstractions.Remote
{
    public class DeviceConnectionUpdateArgs : EventArgs
    {
        public IJalvorixGenericDevice                                       Device            { get; }
        /// <summary>
        /// The name and address are read from Device each time they are accessed, so they follow
        /// later changes to the device.
        /// </summary>
        public string                                                     DeviceName        => Device.deviceName;
        public IPAddress                                                  IPAddress         => Device.endpointAddress;
        public string                                                     Version           { get; }
        public string                                                     ApplicationType   { get; }
        public bool                                                       WasPaired         { get; }

        public DeviceConnectionUpdateArgs( IJalvorixGenericDevice device,
                                           string version,
                                           string applicationType,
                                           bool wasPaired )
        {
            // Stores the values as given without validation; a null device only fails when
            // DeviceName or IPAddress is read.
            Device           = device;
            Version          = version;
            ApplicationType  = applicationType;
            WasPaired        = wasPaired;
        }
    }
}
