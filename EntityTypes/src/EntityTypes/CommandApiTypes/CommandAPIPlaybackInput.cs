/*
 * Carries a playback request read from JSON: whether playing, a current time, a speed and a change
 * flag, each under its own snake_case key.
 */
using System;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    [Serializable]
    public class CommandAPIPlaybackInput
    {
        [JsonProperty(PropertyName = "is_playing")]
        public bool IsPlaying { get; set; }

        [JsonProperty(PropertyName = "current_time")]
        public double CurrentTime { get; set; }

        [JsonProperty(PropertyName = "playback_speed")]
        public float PlaybackSpeed { get; set; }

        [JsonProperty(PropertyName = "change_flag")]
        public CommandAPIPlaybackChange ChangeFlag { get; set; }

        public override string ToString()
        {
            // Prints the fields in declaration order with the change flag in parentheses, e.g.
            // "True, 12.5, 1 (…)".
            return $"{IsPlaying}, {CurrentTime}, {PlaybackSpeed} ({ChangeFlag})";
        }
    }
}
