using System;
using EntityTypes.Animation;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    /// <summary>
    /// Command API: calibration input. Every field is optional; with none set every paired device
    /// is calibrated in the straight pose.
    /// </summary>
    [Serializable]
    public class CommandAPICalibrationInput
    {
        [JsonProperty(PropertyName = "skip_suit")]
        public bool skipSuit { get; set; }

        [JsonProperty(PropertyName = "skip_gloves")]
        public bool skipGloves { get; set; }

        [JsonProperty(PropertyName = "skip_coil")]
        public bool skipCoil { get; set; }

        [JsonProperty(PropertyName = "skip_coil_xz")]
        public bool skipCoil_XZ { get; set; }

        [JsonProperty(PropertyName = "skip_coil_y")]
        public bool skipCoil_Y { get; set; }

        /// <summary>
        /// Without useCustomPose the pose is replaced by the straight pose.
        /// </summary>
        [JsonProperty(PropertyName = "use_custom_pose")]
        public bool useCustomPose { get; set; }

        [JsonProperty(PropertyName = "pose")]
        public BalancedNewtonPose pose { get; set; }

        [JsonProperty(PropertyName = "root_alignment_to_coil_space")]
        public bool DoRootAlignmentToCoilSpace { get; set; }

        [JsonProperty(PropertyName = "auto_clear_calibration_state")]
        public bool AutoClearCalibrationState { get; set; }

        public override string ToString()
        {
            return $"{skipSuit}, {skipGloves}, {skipCoil}, {pose}";
        }
    }
}
