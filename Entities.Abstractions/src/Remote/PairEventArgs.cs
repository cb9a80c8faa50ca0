/*
 * Carries the pairing data passed to pairing events: pair id, keep-alive timestamp, endpoint, host
 * name, command API key and user id.
 */
using System;
using System.Net;

namespace Entities.Abstractions.Remote
{
    public class PairEventArgs : EventArgs
    {
        public Guid         pairId              { get; }
        public long         keepAliveTimestamp  { get; }
        public IPEndPoint   endPoint            { get; }
        public string       hostName            { get; }
        public string       commandApiKey       { get; }
        public string       UserId              { get; }

        /// <summary>
        /// Each value is stored once as given and exposed through get-only properties, with no
        /// validation.
        /// </summary>
        public PairEventArgs
            ( Guid pairId, 
            long keepAliveTimestamp, 
            IPEndPoint endPoint, 
            string hostName, 
            string commandApiKey,
            string userId )
        {
            this.pairId              = pairId;
            this.keepAliveTimestamp  = keepAliveTimestamp;
            this.endPoint            = endPoint;
            this.hostName            = hostName;
            this.commandApiKey       = commandApiKey;
            this.UserId              = userId;
        }
    }
}
