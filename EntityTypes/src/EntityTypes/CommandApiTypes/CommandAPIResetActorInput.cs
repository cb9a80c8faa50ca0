using System;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    /// <summary>
    /// Command API: reset orientation input.
    /// </summary>
    [Serializable]
    public class CommandAPIResetActorInput
    {
        /// <summary>
        /// Read from the JSON key "device_id"; nothing here checks that it is non-empty.
        /// </summary>
        [JsonProperty(PropertyName = "device_id")]
        public string deviceID { get; set; }
    }
}
