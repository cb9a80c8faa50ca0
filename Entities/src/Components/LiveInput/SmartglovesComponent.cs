/*
 * Represents a smartglove hub whose sensors are addressed by byte IDs: five fingers (0–4), an arm
 * sensor (5), a hand sensor (6) and an arm-in-world sensor (7) that carries EMF data relative to a
 * CoilPro. Handedness is read from bit 0 of HubStatus during initialization. Every CoilPro query
 * goes through TryGetArmSensorInWorld and returns false or 0 when that sensor is missing.
 * RebuildHierarchyForEMF reparents the fingers under the hand once, until ResetHierarchyForEMF
 * clears its flag. SyncSensorTransforms syncs each sensor and then moves the hand by the
 * arm-in-world versus arm offset. Calibration needs SetCalibrationPose before
 * CalculateCalibration.
 */
using System;
using System.Numerics;
using EntityMathematics.Extensions;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Character;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Pipeline;
using Entities.Persistence.IWorld;
using Entities.Persistence.Notifications;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.Synchronization;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Tools;
using MessagePack;

namespace Entities.Components.LiveInput
{
    [MessagePackObject(false)]
    public class SmartglovesComponent : SensorHubComponent, ISmartgloveInputDevice, ISynchronizedMemberPathSegment, IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// Not serialized, so after loading, the next RebuildHierarchyForEMF call runs the
        /// reparenting again.
        /// </summary>
        [IgnoreMember]
        private bool _hierarchy_set_for_EMF = false;
        
        /// <summary>
        /// Names the syncable method BackwardsCompatibility_CreateArmInWorldSensor through its
        /// Syncable attribute.
        /// </summary>
        public const string BACKWARDS_COMPATIBILITY_CREATE_ARMINWORLD_SENSOR = "BackwardsCompatibility_CreateArmInWorldSensor";
        
        #region Variables

        public const byte THUMB_FINGER_ID = 0;
        public const byte INDEX_FINGER_ID = 1;
        public const byte MIDDLE_FINGER_ID = 2;
        public const byte RING_FINGER_ID = 3;
        public const byte LITTLE_FINGER_ID = 4;
        public const byte ARM_SENSOR_ID = 5;
        /// <summary>
        /// The finger loop in RebuildHierarchyForEMF uses HAND_SENSOR_ID as its exclusive bound, so
        /// the IDs below it, fingers 0 to 4, are reparented under the hand; the arm sensor 5 is
        /// skipped.
        /// </summary>
        public const byte HAND_SENSOR_ID = 6;
        /// <summary>
        /// The sensor read by all the CoilPro and EMF queries below.
        /// </summary>
        public const byte ARM_IN_WORLD_SENSOR_ID = 7;

        /// <summary>
        /// Serialized under "isright"; outside this class it changes only through initialization or
        /// Copy.
        /// </summary>
        [Key("isright")]
        public bool IsRight
        {
            get; private set;
        }

        [Key("HandWidth"),AnimationTarget("HandWidth",true,false,false), ExposedProperty("Hand Width", false, false)]
        public float HandWidth = 0.0f;

        #endregion

        #region Constants

        public const string ANIMATABLE_KEY = "Smartglove";
        [IgnoreMember]
        public override string animatableKey {
            get
            {
                return ANIMATABLE_KEY;
            }
        }

        public const string LEFTGLOVE_ANIMATABLE = "*LeftGlove*";
        public const string RIGHTLOVE_ANIMATABLE = "*RightGlove*";

        [IgnoreMember]
        public override string FriendlyName => "Smartgloves:" + DeviceID;
        #endregion

        #region systemVars

        /// <summary>
        /// Not serialized; SetCalibrationPose creates it on first use and binds it to this glove.
        /// </summary>
        [IgnoreMember]
        public SmartGlovesNewtonRelations.SmartglovesCalibration smartglovesCalibration = null;
        [IgnoreMember]
        internal Helper.Trail[] trails = null;

        /// <summary>
        /// Mirrors X offsets by handedness: -1 for a left glove, +1 for a right glove.
        /// </summary>
        [IgnoreMember]
        internal float sign
        {
            get
            {
                if (!IsRight)
                {
                    return -1f;
                }

                return 1f;
            }
        }

        #endregion

        /// <summary>
        /// Built from the component guid; TotalPath joins it onto the entity's path with
        /// SerializedPropertyChange.BuildPath.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => this.guid.ToString();

        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(this.entity.TotalPath, this.PathSegment);

        #region Constructor

        [SerializationConstructor]
        public SmartglovesComponent() : base()
        {
            //Account for the scenario: the gloves are just added but the MCUSensorComponent no initialized yet
            this.ProductID = JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID;
        }

        #endregion

        #region ISynchronizedComponent

        public void OnBeforeSerialize()
        {

        }

        /// <summary>
        /// Only a ProductID of zero is replaced, so any non-zero deserialized value is kept.
        /// </summary>
        public void OnAfterDeserialize()
        {
            //Account for the scenario: receiving these at root level without the MCUSensorComponent yet
            if (this.ProductID == 0u)
                this.ProductID = JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID;
        }

        #endregion

        /// <summary>
        /// The lookup is world-wide and takes nothing from this glove, so every glove in the same
        /// world gets the same CoilPro.
        /// </summary>
        public bool TryGetAssignedCoilPro(out CoilProComponent coilPro)
        {
            coilPro = (this.entity.world as WorldBase).GetCoilPro();
            return coilPro != null;
        }

        #region Public Methods for IMoSysDevice that can be used by ExposedMethods

        public bool TryGetArmSensorInWorld(out MCUSensorComponent sensor)
        {
            return TryGetMCUComponentForSensorType(ARM_IN_WORLD_SENSOR_ID, out sensor);
        }

        public bool IsCoilProAvailable()
        {
            // A sensor made by BackwardsCompatibility_CreateArmInWorldSensor starts offline, so it
            // counts as unavailable until isOffline is cleared.
            return TryGetArmSensorInWorld(out var emfSensor) && !emfSensor.isOffline;
        }

        /// <summary>
        /// This query and the ones after it return 0 or false when the arm-in-world sensor is
        /// missing, so a missing sensor reads the same as zero residual, zero trust or an unset
        /// flag.
        /// </summary>
        public float GetCoilProSensorEmfResidual()
        {
            if (!TryGetArmSensorInWorld(out var emfSensor))
                return 0f;
            
            return emfSensor.GetEmfResidual();
        }

        public float GetCoilProSensorPositionTrust()
        {
            if (!TryGetArmSensorInWorld(out var emfSensor))
                return 0f;

            return emfSensor.Position_Trust;
        }

        public bool IsCoilProSensorEmfSaturated()
        {
            return TryGetArmSensorInWorld(out var emfSensor) && emfSensor.GetEmfSaturated();
        }
        
        public bool IsCoilProSensorEmfFlipDecided()
        {
            return TryGetArmSensorInWorld(out var emfSensor) && emfSensor.IsEmfFlipDecided;
        }
        
        public bool IsCoilProCalibrationFlipped()
        {
            return TryGetArmSensorInWorld(out var emfSensor) && emfSensor.IsCoilCalibrationFlipped;
        }
        
        /// <summary>
        /// Checks whether IMU's distance from Local Hub is neither too close nor too far away.
        /// </summary>
        /// <param name="isTooClose">IMU is too close and should be moved away.</param>
        /// <param name="isTooFarAway">IMU is too far away and should be moved closer.</param>
        /// <param name="rangeThresholdModifier">Range from max range that IMU is considered imminent [0-1].</param>
        /// <returns>IMU is within optimal range from Local Hub.</returns>
        internal bool IsCoilProInRange(out bool isTooClose, out bool isTooFarAway, float rangeThresholdModifier = 1f)
        {
            // The modifier shrinks the far limit. For example, 0.8 with a MaximumRange of 5 makes
            // any distance of 4 or more too far.
            if (rangeThresholdModifier < 0f || rangeThresholdModifier > 1f)
                throw new ArgumentException($"rangeThresholdModifier value is invalid, value should be in [0,1] range");
            
            isTooClose = false;
            isTooFarAway = false;

            // With no CoilPro in the world, the glove counts as in range and both flags stay
            // false.
            if (!TryGetAssignedCoilPro(out CoilProComponent coilPro))
                return true;

            // If the arm-in-world sensor is missing, IsCoilProTooClose returns true with distance
            // 0. The result is then isTooClose true, isTooFarAway false for any positive
            // MaximumRange, and a return of false.
            isTooClose = IsCoilProTooClose(out float distanceToCoilPro);
            isTooFarAway = distanceToCoilPro >= coilPro.MaximumRange * rangeThresholdModifier;

            return !(isTooClose || isTooFarAway);
        }

        /// <summary>
        /// IMU is too close if EMF is saturated and distance is within the safety margin.
        /// </summary>
        /// <param name="distanceToCoilPro">Distance to coilPro in meters.</param>
        /// <returns>IMU is too close to Local Hub.</returns>
        public bool IsCoilProTooClose(out float distanceToCoilPro)
        {
            // Stays 0 on both early returns below.
            distanceToCoilPro = 0f;

            // A missing CoilPro or a missing arm-in-world sensor is reported as too close.
            if (!TryGetAssignedCoilPro(out CoilProComponent coilPro))
                return true;

            if (!TryGetArmSensorInWorld(out MCUSensorComponent emfSensor))
                return true;

            // The length of the sensor's position vector, that is, its distance from the origin of
            // the frame that position is expressed in.
            distanceToCoilPro = emfSensor.position.Magnitude();

            // Both conditions must hold. With a MinimumRange of 0.2 the limit is 0.22, so a
            // saturated sensor at 0.25 is not too close, and an unsaturated one at 0.1 is not too
            // close either.
            return IsCoilProSensorEmfSaturated() && distanceToCoilPro <= coilPro.MinimumRange * 1.1f;
        }

        public bool TryGetEMFCovariancePositionTransform(out Matrix4x4 positionTransform)
        {
            if (!TryGetArmSensorInWorld(out MCUSensorComponent emfSensor))
            {
                positionTransform = default;
                return false;
            }

            SmartGlovesNewtonRelations.GetEMFPositionAndRotation(emfSensor, out Vector3 emfPosition, out Quaternion emfRotation);
            // The result of Eigen on the position covariance, scaled by 4, gives the 3×3 part of
            // the transform.
            Matrix4x4 eigenMatrix = emfSensor.covariance_position.Eigen() * 4f;
            // The rows are reordered and partly negated: row 1 comes from M11..M13 with the last
            // two negated, row 2 from M31..M33 with the last two negated, and row 3 from M21..M23
            // with the first negated. The EMF position goes into the fourth column, M14, M24 and
            // M34.
            positionTransform = new Matrix4x4(
                    eigenMatrix.M11, -eigenMatrix.M12, -eigenMatrix.M13, emfPosition.X,
                    eigenMatrix.M31, -eigenMatrix.M32, -eigenMatrix.M33, emfPosition.Y,
                   -eigenMatrix.M21,  eigenMatrix.M22,  eigenMatrix.M23, emfPosition.Z,
                                  0f,                0f,                0f,            1f);
            return true;
        }
        #endregion

        internal override void Initialize(string userDeviceID, uint wifiAPIVersion, uint hubStatus)
        {
            // ProductID is set before base.Initialize so the base sees the smartglove plugin ID.
            this.ProductID = JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID;
            base.Initialize(userDeviceID, wifiAPIVersion, hubStatus);

            // A clear bit 0 means right. For example, HubStatus 2 gives right and HubStatus 3
            // gives left.
            this.IsRight = (this.HubStatus & 1u) != 1u;
        }

        internal override void LateInitialize(uint hubStatus)
        {
            base.LateInitialize(hubStatus);
            // Recomputed after base.LateInitialize, which receives the new hub status, so
            // handedness follows it.
            this.IsRight = (this.HubStatus & 1u) != 1u;
        }

        internal void ResetHierarchyForEMF()
        {
            _hierarchy_set_for_EMF = false;
        }

        internal void RebuildHierarchyForEMF()
        {
            if (_hierarchy_set_for_EMF)
                return;

            // Returns unless GetSensorCount is at least 7; a count of 6 gives 5 < 6. The flag
            // stays false, so a later call tries again.
            if (GetSensorCount() - 1 < 6)
                return;

            if (TryGetMCUComponentForSensorType(HAND_SENSOR_ID, out MCUSensorComponent hand))
            {
                // Zeroes the local position of the hand entity's root transform and sets the Y of
                // the raw forward direction to 180 before the fingers are attached.
                hand.entity.root.transform.localPosition = Vector3.Zero;
                Vector3 fowardDirection = hand.GetRawForwardDirection();
                fowardDirection.Y = 180f;
                hand.SetRawForwardDirection(fowardDirection);
                // Runs i from 0 to 5 and skips 5, so only finger IDs 0–4 are moved under the hand
                // entity.
                for (byte i = 0; i < HAND_SENSOR_ID; i++)
                {
                    if (i != ARM_SENSOR_ID && TryGetMCUComponentForSensorType(i, out MCUSensorComponent finger))
                    {
                        finger.entity.SetParent(hand.entity, true);
                    }
                }
            }

            // Also set when no hand sensor was found, so without ResetHierarchyForEMF no retry
            // happens.
            _hierarchy_set_for_EMF = true;
        }

        public void SetCalibrationPose(SmartglovesCalibrationPose pose)
        {
            if (this.smartglovesCalibration == null)
                this.smartglovesCalibration = new SmartGlovesNewtonRelations.SmartglovesCalibration(this);

            smartglovesCalibration.SetCalibrationPose(pose);
        }

        public void CalculateCalibration(NewtonComponent newtonComponent)
        {
            // Needs a Newton component, a calibration created by SetCalibrationPose, and a ready
            // calibration; otherwise it logs an error and returns without throwing.
            if (newtonComponent != null && smartglovesCalibration != null && smartglovesCalibration.GetReady())
            {
                HumanoidComponent humanoid = newtonComponent.humanoidComponent;
                smartglovesCalibration.EstimateOriginsAndUpdateOffsets(this, humanoid);
            }
            else
            {
                NotificationSystem.Log("Failed to Calculate Calibration for Smartgloves", NotificationType.Error, null, null, false, true);
            }
        }

        public void SyncSensorTransforms()
        {
            //This just updates every sensor that is a component already, calling sync transform can return false for components that are still being loaded in.
            for (int i = GetSensorCount() - 1; i >= 0; i--)
            {
                // The loop index is cast to byte, and sensor slots with no component yet are
                // skipped.
                MCUSensorComponent comp = GetMCUComponentForSensorType((byte)i);
                if (comp != null)
                {
                    comp.isSmartglove = true; //Leave this here for backwards compat copies.
                    comp.SyncTransform();
                }
            }

            //Adjust the hand rotation taking into account the EMF correction
            //Smartgloves only
            if (!IsCoilProAvailable())
                return;

            if (TryGetMCUComponentForSensorType(ARM_IN_WORLD_SENSOR_ID, out MCUSensorComponent armInWorldComponent) && 
                TryGetMCUComponentForSensorType(ARM_SENSOR_ID, out MCUSensorComponent armComponent) &&  
                TryGetMCUComponentForSensorType(HAND_SENSOR_ID, out MCUSensorComponent handSensorComponent))
            {
                TransformComponent currentEMFTransform = armInWorldComponent.entity.transform;
                TransformComponent backpackTransform = armComponent.entity.transform;
                TransformComponent handTransform = handSensorComponent.entity.transform;
                
                // The rotation taking the arm sensor's rotation to the arm-in-world rotation is
                // applied on the left of the hand rotation.
                Quaternion emfRotationOffset = currentEMFTransform.rotation * Quaternion.Inverse(backpackTransform.rotation);
                handTransform.rotation = emfRotationOffset * handTransform.rotation;
                // Moves the hand by the same translation. For example, an arm at (0,1,0) and an
                // arm-in-world sensor at (0.1,1,0) shift the hand by +0.1 on X.
                Vector3 offset = currentEMFTransform.position - backpackTransform.position;
                handTransform.position = handTransform.position + offset;
            }
        }

        #region CreateLiveAction

        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            var targetEntity = entity;
            var animatableComp = targetEntity.GetComponent<AnimatableComponent>();

            // Unlike the skeletal action, no plugin ID is passed here.
            SmartgloveLiveAction action = new SmartgloveLiveAction(targetEntity.name, DeviceID) {
                liveTargetReference = { component = animatableComp }
            };

            action.AddReference(ANIMATABLE_KEY, animatableComp);

            action.liveTargetReferenceKey = ANIMATABLE_KEY;

            action.InitializeConstraints(ANIMATABLE_KEY, this, null);
            // Runs after the constraints are set, giving the action this glove's CoilPro state.
            action.InitializeCoilProAvailability(this);

            return action;
        }

        #endregion

        public override void Copy(EntityComponent otherComponent)
        {
            // The base copy runs first; IsRight is then taken only when the source is also a
            // glove, and any other source leaves it unchanged.
            base.Copy(otherComponent);
            if (otherComponent is SmartglovesComponent otherGlove)
            {
                IsRight = otherGlove.IsRight;   
            }
        }

        [Synchronization.Syncable(BACKWARDS_COMPATIBILITY_CREATE_ARMINWORLD_SENSOR)]
        public void BackwardsCompatibility_CreateArmInWorldSensor()
        {
            // Builds an offline arm-in-world sensor at address 7, using the default offset for
            // that address and this glove's handedness.
            var armInWorldComponent = new MCUSensorComponent();
            armInWorldComponent.byteAddr = ARM_IN_WORLD_SENSOR_ID;
            armInWorldComponent.isSmartglove = true;
            armInWorldComponent.positionOffset =
                SmartGlovesNewtonRelations.GetDefaultPositionOffset(armInWorldComponent.byteAddr, IsRight);
            armInWorldComponent.isOffline = true;
            var armInWorld = EntityFactory.CreateEntityWithTransform(armInWorldComponent.GetHex());
            armInWorld.AddComponent(armInWorldComponent);
            armInWorld.SetParent(entity, persistLocalValues: true);
            // The local X is 7 / 10 × sign, so +0.7 for a right glove and -0.7 for a left glove,
            // at height 1.
            armInWorld.transform.SetLocalPosition(
                new Vector3(armInWorldComponent.byteAddr / 10f * sign, 1f, 0f));
            
            // Refreshes the sensor components so the lookups by sensor type can now find the new
            // sensor.
            RefreshSensorComponents();
        }
    }
}
