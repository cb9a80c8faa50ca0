/*
 * Newtonsoft.Json request body naming which kinds of scene information to report; each flag has a
 * snake_case JSON key and stays false when its key is absent.
 */
using System;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    /// <summary>
    /// Command API: info input, saying which parts of the scene to describe.
    /// </summary>
    [Serializable]
    public class CommandAPIInfoInput
    {
        [JsonProperty(PropertyName = "devices_info")]
        public bool DoDevicesInfo { get; set; }

        [JsonProperty(PropertyName = "clips_info")]
        public bool DoClipsInfo { get; set; }

        [JsonProperty(PropertyName = "actors_info")]
        public bool DoActorsInfo { get; set; }

        [JsonProperty(PropertyName = "characters_info")]
        public bool DoCharactersInfo { get; set; }

        /// <summary>
        /// Prints the four flags in declaration order, for example "True, False, False, True".
        /// </summary>
        public override string ToString()
        {
            return $"{DoDevicesInfo}, {DoClipsInfo}, {DoActorsInfo}, {DoCharactersInfo}";
        }
    }
}
