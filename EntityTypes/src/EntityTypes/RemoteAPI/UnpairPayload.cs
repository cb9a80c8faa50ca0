using System;

namespace EntityTypes.RemoteAPI
{
    /// <summary>
    /// Carries the pairing id to dissolve.
    /// </summary>
    [Serializable]
    public class UnpairPayload
    {
        public string pairId { get; set; }
    }
}
