using System;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    /// <summary>
    /// Command API and trigger-message recording input: the clip name and the time code
    /// ("HH:MM:SS:FF" at frameRate) a recording starts or stops at.
    /// </summary>
    [Serializable]
    public class CommandAPIRecordingInput
    {
        [JsonProperty(PropertyName = "filename")]
        public string filename { get; set; }

        [JsonProperty(PropertyName = "time")]
        public string time { get; set; }

        [JsonProperty(PropertyName = "frame_rate")]
        public float frameRate { get; set; }

        [JsonProperty(PropertyName = "back_to_live")]
        public bool backToLive { get; set; }

        [JsonIgnore]
        public bool isStart { get; set; }

        [JsonIgnore]
        public int packetId { get; set; }

        [JsonIgnore]
        public int processId { get; set; }

        /// <summary>
        /// The time code parsed by UpdateTimeSpan.
        /// </summary>
        [JsonIgnore]
        public TimeSpan timeSpan { get; private set; }

        /// <summary>
        /// Parses time as hours, minutes, seconds and frames at frameRate into timeSpan. An empty
        /// time reads as zero; text of another form, or a frame rate of zero or less with frames
        /// given, returns false and leaves timeSpan as it was.
        /// </summary>
        public bool UpdateTimeSpan()
        {
            if (string.IsNullOrEmpty(time))
            {
                timeSpan = TimeSpan.Zero;
                return true;
            }

            string[] parts = time.Split(':', ';');
            if (parts.Length != 4)
                return false;

            int[] values = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(parts[i], out values[i]) || values[i] < 0)
                    return false;
            }

            if (values[1] > 59 || values[2] > 59)
                return false;

            double frameSeconds = 0.0;
            if (values[3] > 0)
            {
                if (frameRate <= 0f || values[3] >= Math.Ceiling(frameRate))
                    return false;
                frameSeconds = values[3] / (double)frameRate;
            }

            timeSpan = new TimeSpan(values[0], values[1], values[2]) + TimeSpan.FromSeconds(frameSeconds);
            return true;
        }

        public override string ToString()
        {
            return $"{filename}, {time}, {frameRate}, {isStart}";
        }
    }
}
