/*
 * A serializable endpoint description that carries only a port number.
 */
using System;

namespace EntityTypes.RemoteAPI {
    [Serializable]
    public class EndpointDetails {
        public int port { get; set; }

        public EndpointDetails() { }

        public EndpointDetails(int port)
        {
            this.port = port;
        }
    }
}
