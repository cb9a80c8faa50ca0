/*
 * A serializable record of a paired connection: an ID, the pairing endpoint, a host name, a
 * command key and a user ID.
 */
using System;

namespace EntityTypes.RemoteAPI {
    [Serializable]
    public class ConnectionDetails {
        public string guid { get; set; }
        public EndpointDetails pairApi { get; set; }
        public string hostName { get; set; }

        public string commandApiKey { get; set; }

        public string UserId { get; set; }
    }
}
