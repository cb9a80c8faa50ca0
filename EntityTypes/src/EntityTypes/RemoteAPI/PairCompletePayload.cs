using System;

namespace EntityTypes.RemoteAPI
{
    /// <summary>
    /// Carries the pairing id of a finished pairing.
    /// </summary>
    [Serializable]
    public class PairCompletePayload
    {
        public string pairId { get; set; }
    }
}
