using System;

namespace EntityTypes.RemoteAPI
{
    /// <summary>
    /// Carries the pairing id acknowledged by the peer.
    /// </summary>
    [Serializable]
    public class PairAckPayload
    {
        public string pairId { get; set; }
    }
}
