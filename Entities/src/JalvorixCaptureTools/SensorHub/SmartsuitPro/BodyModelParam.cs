/*
 * Holds the per-update parameters of the body model: foot flags, locking and IK switches, snap
 * spacing, delta time, tracker pose and confidence values. CopyFrom and Reset are the two ways to
 * fill an instance in place, and MessagePack can serialize it. Reset returns most values to false,
 * zero or LastBone, but it reads the soft-IK and multi-sensor switches from the settings feature
 * flags.
 */
using System.Numerics;
using EntityTypes.Animation;
using MessagePack;
using Jalvorix.Configuration;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    /// <summary>
    /// With keyAsPropertyName set to true, MessagePack writes each public property under its name,
    /// so renaming a property changes the serialized keys.
    /// </summary>
    [MessagePackObject(true)]
    public class BodyModelParam
    {
        public bool leftFoot { get; set; }
        public bool rightFoot { get; set; }
        public bool useKeys { get; set; }
        public bool snapLocking { get; set; }
        public bool applyKinematic { get; set; }
        
        public bool useSoftIK { get; set; }
        public bool useMultiSensor { get; set; }
        
        public float snapSpacing { get; set; } // How far apart you should be able to step if snapping is active, only for where both clips are not active
        public float deltaTime { get; set; } // Delta time
        
        //Tracker position
        public System.Numerics.Vector3 trackerBonePosition { get; set; }
        public System.Numerics.Quaternion trackerBoneRotation { get; set; }
        public HumanBodyBone trackerAttachedToBone { get; set; }
        public System.Numerics.Vector3 cogOffset { get; set; }
        
        public float TrackerConfidence { get; set; }
        public float TrackerCorrectionValue { get; set; }
        public float TrackerLevelConfidence { get; set; }
        

        /// <summary>
        /// Overwrites every property of this instance with the matching value from other. The bool,
        /// float and System.Numerics members are value types, so the two instances share no mutable
        /// state afterwards; a new property must be added here by hand to be copied.
        /// </summary>
        public void CopyFrom(BodyModelParam other)
        {
            leftFoot = other.leftFoot;
            rightFoot = other.rightFoot;
            useKeys = other.useKeys;
            snapLocking = other.snapLocking;
            applyKinematic = other.applyKinematic;
            useSoftIK = other.useSoftIK;
            useMultiSensor = other.useMultiSensor;
            snapSpacing = other.snapSpacing;
            deltaTime = other.deltaTime;
            trackerBonePosition = other.trackerBonePosition;
            trackerBoneRotation = other.trackerBoneRotation;
            trackerAttachedToBone = other.trackerAttachedToBone;
            cogOffset = other.cogOffset;
            TrackerConfidence = other.TrackerConfidence;
            TrackerCorrectionValue = other.TrackerCorrectionValue;
            TrackerLevelConfidence = other.TrackerLevelConfidence;
        }

        /// <summary>
        /// trackerBonePosition, trackerBoneRotation and cogOffset are not touched and keep their
        /// current values. The two IK switches come from the settings feature flags, with true
        /// passed as the second argument to GetValue.
        /// </summary>
        public void Reset()
        {
            leftFoot = false;
            rightFoot = false;
            useKeys = false;
            snapLocking = false;
            applyKinematic = false;
            useSoftIK = SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionSoftIK", true);
            useMultiSensor = SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionMultiSensor", true);
            snapSpacing = 0;
            deltaTime = 0;
            trackerAttachedToBone = HumanBodyBone.LastBone;
            TrackerConfidence = 0;
            TrackerCorrectionValue = 0;
            TrackerLevelConfidence = 0;
        }
    }
}
