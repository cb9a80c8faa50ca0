using System;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Newtonsoft.Json;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Mutable struct, so copies are independent. SetConfiguration compares configurations by value
    /// with Equals. MessagePack keys are taken from the member names.
    /// </summary>
    [Serializable]
    [MessagePackObject(true)]
    public struct FaceCorrectionConfiguration
    {
        /// <summary>
        /// Whether a calibration is currently running
        /// </summary>
        [JsonProperty("isCalibrationRunning")]
        [ExposedProperty("Is Calibration Running")]
        public bool IsCalibrationRunning { readonly get => _isCalibrationRunning; set { _isCalibrationRunning = value; } }
        bool _isCalibrationRunning;

        /// <summary>
        /// Apply multipler changes on the blendshape weights.
        /// </summary>
        [JsonProperty("applyMultipliers")]
        [ExposedProperty("Apply Multipliers")]
        public bool ApplyMultipliers { readonly get => _applyMultipliers; set { _applyMultipliers = value; } }
        bool _applyMultipliers;

        /// <summary>
        /// Apply collision changes on the blendshape weights.
        /// </summary>
        [JsonProperty("applyCollisions")]
        [ExposedProperty("Apply Collisions")]
        public bool ApplyCollisions { readonly get => _applyCollisions; set { _applyCollisions = value; } }
        bool _applyCollisions;

        /// <summary>
        /// Additional corrections for mouth.
        /// </summary>
        [JsonProperty("applyAutoCorrections")]
        [ExposedProperty("Apply Auto Corrections")]
        public bool ApplyAutoCorrections { readonly get => _applyAutoCorrections; set { _applyAutoCorrections = value; } }
        bool _applyAutoCorrections;

        /// <summary>
        /// Correction value for brows multiplier
        /// </summary>
        [JsonProperty("browsMult")]
        [ExposedPropertyFloat("Brows Multiplier", true, 0.0f, 2.0f)]
        public float BrowsMult { readonly get => _browsMult; set { _browsMult = value; } }
        float _browsMult;

        /// <summary>
        /// Correction value for eyes multiplier
        /// </summary>
        [JsonProperty("eyesMult")]
        [ExposedPropertyFloat("Eyes Multiplier", true, 0.0f, 2.0f)]
        public float EyesMult { readonly get => _eyesMult; set { _eyesMult = value; } }
        float _eyesMult;

        /// <summary>
        /// Correction value for jaw multiplier
        /// </summary>
        [JsonProperty("jawMult")]
        [ExposedPropertyFloat("Jaw Multiplier", true, 0.0f, 2.0f)]
        public float JawMult { readonly get => _jawMult; set { _jawMult = value; } }
        float _jawMult;

        /// <summary>
        /// Correction value for mouth multiplier
        /// </summary>
        [JsonProperty("mouthMult")]
        [ExposedPropertyFloat("Mouth Multiplier", true, 0.0f, 2.0f)]
        public float MouthMult { readonly get => _mouthMult; set { _mouthMult = value; } }
        float _mouthMult;

        /// <summary>
        /// Normalize the eye blink range based on user calibration
        /// </summary>
        [JsonProperty("applyEyeBlinkRange")]
        [ExposedProperty("Apply Eyes Blink Range")]
        public bool ApplyEyeBlinkRange { readonly get => _applyEyeBlinkRange; set { _applyEyeBlinkRange = value; } }
        bool _applyEyeBlinkRange;

        /// <summary>
        /// The value of the eyelid values that takes no correction.
        /// </summary>
        [JsonProperty("leftBlinkingDeadZone")]
        [ExposedPropertyFloat("Left Blinking Dead Zone", true, 0.0f, 1.0f)]
        public float LeftBlinkingDeadZone { readonly get => _leftBlinkingDeadZone; set { _leftBlinkingDeadZone = value; } }
        float _leftBlinkingDeadZone;

        /// <summary>
        /// Determins the max value of the eyelid. It rescales the range from 0..1 to 0..max
        /// </summary>
        [JsonProperty("leftBlinkingMax")]
        [ExposedPropertyFloat("Left Blinking Max", true, 0.0f, 1.0f)]
        public float LeftBlinkingMax { readonly get => _leftBlinkingMax; set { _leftBlinkingMax = value; } }
        float _leftBlinkingMax;

        /// <summary>
        /// The value of the eyelid values that takes no correction.
        /// </summary>
        [JsonProperty("rightBlinkingDeadZone")]
        [ExposedPropertyFloat("Right Blinking Dead Zone", true, 0.0f, 1.0f)]
        public float RightBlinkingDeadZone { readonly get => _rightBlinkingDeadZone; set { _rightBlinkingDeadZone = value; } }
        float _rightBlinkingDeadZone;

        /// <summary>
        /// Determins the max value of the eyelid. It rescales the range from 0..1 to 0..max
        /// </summary>
        [JsonProperty("rightBlinkingMax")]
        [ExposedPropertyFloat("Right Blinking Max", true, 0.0f, 1.0f)]
        public float RightBlinkingMax { readonly get => _rightBlinkingMax; set { _rightBlinkingMax = value; } }
        float _rightBlinkingMax;

        /// <summary>
        /// Average out the left and right eyes. Threshold for fixing eye diveregence
        /// </summary>
        [JsonProperty("isApplyEyesSync")]
        [ExposedProperty("Sync Eyes")]
        public bool IsApplyEyesSync { readonly get => _isApplyEyesSync; set { _isApplyEyesSync = value; } }
        bool _isApplyEyesSync;

        /// <summary>
        /// Determins the allowed difference between right and left eye, until it gets corrected. 
        /// </summary>
        [JsonProperty("syncEyesThreshold")]
        [ExposedPropertyFloat("Sync Eyes Threshold", true, 0.0f, 100.0f)]
        public float SyncEyesThreshold { readonly get => _syncEyesThreshold; set { _syncEyesThreshold = value; } }
        float _syncEyesThreshold;

        /// <summary>
        /// Requires C# 10 parameterless struct constructors. Note that
        /// default(FaceCorrectionConfiguration) skips this constructor and leaves every member at
        /// zero or false, so all multipliers are 0.
        /// </summary>
        [JsonConstructor]
        public FaceCorrectionConfiguration()
        {
            _isCalibrationRunning = IS_CALIBRATION_RUNNING_DEFAULT;
            _applyMultipliers = APPLY_MULTIPLIERS_DEFAULT;
            _applyCollisions = APPLY_COLLISIONS_DEFAULT;
            _applyAutoCorrections = APPLY_AUTO_CORRECTIONS_DEFAULT;
            _browsMult = BROWS_MULT_DEFAULT;
            _eyesMult = EYES_MULT_DEFAULT;
            _jawMult = JAW_MULT_DEFAULT;
            _mouthMult = MOUTH_MULT_DEFAULT;
            _applyEyeBlinkRange = IS_APPLY_EYES_BLINK_RANGE_DEFAULT;
            _leftBlinkingDeadZone = LEFT_BLINKING_DEAD_ZONE_DEFAULT;
            _leftBlinkingMax = LEFT_BLINKING_MAX_DEFAULT;
            _rightBlinkingDeadZone = RIGHT_BLINKING_DEAD_ZONE_DEFAULT;
            _rightBlinkingMax = RIGHT_BLINKING_MAX_DEFAULT;
            _isApplyEyesSync = IS_APPLY_EYES_SYNC_DEFAULT;
            // The threshold is on the 0..100 weight scale, unlike the blink dead zone and max,
            // which use 0..1.
            _syncEyesThreshold = SYNC_EYES_THRESHOLD;
        }

        /// <summary>
        /// ToString emits JSON using the JsonProperty names, which makes logged configurations
        /// readable.
        /// </summary>
        public override readonly string ToString() => JsonConvert.SerializeObject(this);

        /// <summary>
        /// Shared reference copy of the defaults. Being a struct, every read returns a copy, so
        /// callers cannot modify it.
        /// </summary>
        public static readonly FaceCorrectionConfiguration DEFAULT = new FaceCorrectionConfiguration();

        const bool IS_CALIBRATION_RUNNING_DEFAULT = false;
        /// <summary>
        /// Collisions default to on while every other correction defaults to off.
        /// </summary>
        const bool APPLY_COLLISIONS_DEFAULT = true;
        const bool APPLY_MULTIPLIERS_DEFAULT = false;
        const bool APPLY_AUTO_CORRECTIONS_DEFAULT = false;
        const float BROWS_MULT_DEFAULT = 1f;
        const float EYES_MULT_DEFAULT = 1f;
        const float JAW_MULT_DEFAULT = 1f;
        const float MOUTH_MULT_DEFAULT = 1f;
        /// <summary>
        /// The dead zone and max are fractions of the 0..1 blink range, matching their exposed 0..1
        /// limits.
        /// </summary>
        const float LEFT_BLINKING_DEAD_ZONE_DEFAULT = 0.1f;
        const float LEFT_BLINKING_MAX_DEFAULT = 0.5f;
        const float RIGHT_BLINKING_DEAD_ZONE_DEFAULT = 0.1f;
        const float RIGHT_BLINKING_MAX_DEFAULT = 0.5f;
        const float SYNC_EYES_THRESHOLD = 25.0f;
        const bool IS_APPLY_EYES_SYNC_DEFAULT = false;
        const bool IS_APPLY_EYES_BLINK_RANGE_DEFAULT = false;

        internal const float MOUTH_FROWN_DEAD_ZONE = 0.15f;
        internal const float AVERAGING_CORRECTION_THRESHOLD_BUFFER = 0.2f;
    }
}
