/*
 * Holds one flag read from the JSON key "enabled"; ToString prints only that flag's value.
 */
using Newtonsoft.Json;
using System;

namespace EntityTypes.CommandApiTypes
{
    [Serializable]
    public class CommandAPILiveStreamInput
    {
        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return $"{Enabled}";
        }
    }
}
