/*
 * Carries a pose request read from JSON: a name, a mode and a coordinate space, each under its own
 * key; ToString prints them as "name (mode, space)".
 */
using Newtonsoft.Json;
using System;

namespace EntityTypes.CommandApiTypes
{
    [Serializable]
    public class CommandAPIPoseInput
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "mode")]
        public PoseInputMode Mode { get; set; }

        [JsonProperty(PropertyName = "space")]
        public PoseCoordSpace CoordSpace { get; set; }

        public override string ToString()
        {
            return $"{Name} ({Mode}, {CoordSpace})";
        }
    }
}
