/*
 * A serializable announcement of a device: its name, a version string, an application type and the
 * endpoint port to reach it on. The empty constructor gives an instance whose properties are set
 * afterwards.
 */
using System;

namespace EntityTypes.RemoteAPI
{
    [Serializable]
    public class BroadcastPayload
    {
        public string deviceName { get; set; }
        public string versionString { get; set; }
        public string ApplicationType { get; set; }
        public EndpointDetails endpointDetails { get; set; }

        public BroadcastPayload()
        {
        }

        public BroadcastPayload(string deviceName, string versionString, string applicationType, EndpointDetails endpointDetails)
        {
            this.deviceName = deviceName;
            this.versionString = versionString;
            ApplicationType = applicationType;
            this.endpointDetails = endpointDetails;
        }
    }
}
