/*
 * Tracks a humanoid's world position from body-worn IMU sensors. It integrates each sensor's
 * acceleration into a world position, compares that with where the same sensor sits on the posed
 * skeleton, and moves the hip bone by the averaged difference. Each Update copies the parameters,
 * picks a time step, integrates every sensor, projects hip, hand and foot sensors onto a ground
 * plane at Y zero, sets the foot locks, moves the hip and refreshes the skeleton-side sensor data.
 * It then pulls sensors toward their linked neighbours and an optional tracker, and can finish
 * with leg IK. Body position, center of gravity and hip transform are shared state that Reset,
 * Teleport and the runtime store/restore pair also rewrite.
 */
namespace Entities.Components.Locomotion.LocomotionEngine2Zero
{
    using System;
    using System.Collections.Generic;
    using System.Numerics;
    using Entities;
    using Entities.Abstractions.Helper;
    using Entities.Animation;
    using Entities.Animation.Layers.PostProcess;
    using Entities.Components;
    using Entities.Components.LiveInput;
    using Entities.Components.Reference;
    using Entities.Helper;
    using EntityMathematics;
    using EntityMathematics.Extensions;
    using EntityTypes;
    using EntityTypes.Animation;
    using Serilog;

    using static Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.KinematicStatic;
    using static Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper;
    using static EntityMathematics.Mathf;

    /// <summary>
    /// Owns one RichIMUSensor per known sensor type, created in enum order; StoreRuntimeState and
    /// RestoreRuntimeState match sensors by their index in that same order.
    /// </summary>
    public class SensorBodyModel
    {
        /// <summary>
        /// Any snapSpacing at or above this value turns step snapping off, which
        /// UpdateLocksFromProvider and the tracker term of ComputePositionAdjustmentsForDamping
        /// both test; FindAndSetLowestSensor also adds it to the hip height to form the starting
        /// bound of its search.
        /// </summary>
        public const float DISABLED_SNAPSPACING_STEP_HEIGHT = 100f;
        public NewtonComponent NewtonComponent => newtonComponentReference.component;

        public HumanoidComponent HumanoidComponent => humanoidComponentReference.component;

        /// <summary>
        /// Resolves to null when there is no humanoid or no hips bone, but Update,
        /// SensorsWeightSumUnaligned and DetermineNewBodyPosition dereference it directly, so a
        /// hips bone is a precondition for running the model.
        /// </summary>
        private TransformComponent hipTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.Hips)?.transform;
        private TransformComponent leftLegTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.LeftLowerLeg)?.transform;
        private TransformComponent rightLegTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.RightLowerLeg)?.transform;
        private ComponentReference<NewtonComponent> newtonComponentReference { get; set; } = new ComponentReference<NewtonComponent>();
        private ComponentReference<HumanoidComponent> humanoidComponentReference { get; set; } = new ComponentReference<HumanoidComponent>();

        /// <summary>
        /// Filled once by ConstructRichSensorCache with every sensor type except Unknown, so
        /// GetRichSensor throws KeyNotFoundException when asked for Unknown.
        /// </summary>
        public IReadOnlyDictionary<JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType, RichIMUSensor> sensorTypeToRichSensorMap { get; private set; }

        public RichIMUSensor GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType) =>
            sensorTypeToRichSensorMap[sensorType];

        /// <summary>
        /// Per-sensor state kept in two spaces: world values integrated from the sensor's own
        /// acceleration, and model values sampled from the IMU anchor on the posed skeleton. Their
        /// difference is what moves the body, and LinkDampSensors and ConstrainMotionOf adjust the
        /// world side to keep it consistent.
        /// </summary>
        [Serializable]
        public class RichIMUSensor
        {
            public readonly JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType;
            public readonly HumanBodyBone humanBodyBone;
            public PositionRotationOffsetComponent imuTransform => imuTransformReference.component;
            /// <summary>
            /// Read from the skeleton on every access, so it reflects the hip transform as soon as
            /// DetermineNewBodyPosition moves it.
            /// </summary>
            public Vector3 ModelIMUPosition => imuTransform.GetWorldPosition();
            
            /// <summary>
            /// Plain fields rather than properties because LinkDampSensors and ConstrainMotionOf
            /// write them from outside, including only the Y component, which a property returning
            /// a struct would not allow.
            /// </summary>
            public Vector3 worldIMUPosition = Vector3.Zero;
            public Vector3 worldIMUVelocity = Vector3.Zero;
            public Vector3 worldIMUAcceleration { get; private set; } = Vector3.Zero;
            /// <summary>
            /// Rotation seen on the previous Update; since Stop and Reset set it to Identity, the
            /// first rotation delta after either equals the whole current rotation.
            /// </summary>
            public Quaternion previousIMUWorldRotation = Quaternion.Identity;
            public Quaternion worldIMURotationVelocity { get; private set; } = Quaternion.Identity;
            public Quaternion worldIMURotationAcceleration { get; private set; } = Quaternion.Identity;
            public Vector3 modelPosition { get; private set; } = Vector3.Zero;
            public Vector3 modelVelocity { get; private set; } = Vector3.Zero;
            /// <summary>
            /// Starts as Down and Stop puts it back to Down rather than to zero.
            /// </summary>
            public Vector3 modelAcceleration { get; private set; } = Vector3Extensions.Down;

            /// <summary>
            /// Ground-contact state that SensorBodyModel.UpdateSensors advances only for hip, hand
            /// and foot sensors; other sensors keep the default instance.
            /// </summary>
            public JalvorixCaptureTools.SensorHub.SmartsuitPro.MonkeyData monkeyModel { get; set; }
            /// <summary>
            /// Only foot locks matter: Reset sets them, UpdateLocksFromProvider overwrites them
            /// when keys are in use, and DetermineNewBodyPosition, LinkDampSensors and
            /// ConstrainMotionOf read them.
            /// </summary>
            public bool isLocked { get; set; }
            /// <summary>
            /// Neighbour sensor types set once by ConstructConnectionLinks;
            /// ComputePositionAdjustmentsForDamping averages this sensor's offset against theirs.
            /// </summary>
            public JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[] connectedSensors { get; set; }

            readonly ComponentReference<PositionRotationOffsetComponent> imuTransformReference = new ComponentReference<PositionRotationOffsetComponent>();

            /// <summary>
            /// Time step of the last Update that found a hardware component; UpdateModelData
            /// divides by it, and Reset sets it to zero.
            /// </summary>
            private float deltaTime;

            public RichIMUSensor(
                JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType,
                HumanBodyBone humanBodyBone,
                PositionRotationOffsetComponent imuTransform)
            {
                this.sensorType = sensorType;
                this.humanBodyBone = humanBodyBone;
                this.imuTransformReference.component = imuTransform;
                this.monkeyModel = new JalvorixCaptureTools.SensorHub.SmartsuitPro.MonkeyData();
            }

            /// <summary>
            /// Clears all motion while keeping both positions, so the sensor stays where it is at
            /// rest; the ground-contact data is replaced with a fresh instance.
            /// </summary>
            public void Stop()
            {
                this.modelVelocity = Vector3.Zero;
                this.modelAcceleration = Vector3Extensions.Down;
                this.worldIMUVelocity = Vector3.Zero;
                this.worldIMUAcceleration = Vector3.Zero;
                this.worldIMURotationVelocity = Quaternion.Identity;
                this.worldIMURotationAcceleration = Quaternion.Identity;
                this.previousIMUWorldRotation = Quaternion.Identity;
                this.monkeyModel = new JalvorixCaptureTools.SensorHub.SmartsuitPro.MonkeyData();
            }

            /// <summary>
            /// Moves world and model positions by the same amount, so their difference, which
            /// drives the body, is unchanged by a teleport.
            /// </summary>
            public void Teleport(Vector3 amount)
            {
                this.worldIMUPosition += amount;
                this.modelPosition += amount;
            }

            /// <summary>
            /// Places the sensor at its IMU anchor in the calibration pose, shifted by offset, with
            /// world and model positions equal so the world/model difference starts at zero and the
            /// body does not jump.
            /// </summary>
            public void Reset(Transform calibrationModelTransform, Vector3 offset)
            {
                Vector3 calibrationPoseSensorPosition = calibrationModelTransform.localToWorldMatrix.MultiplyPoint3x4(this.imuTransform.LocalPosition);
                calibrationPoseSensorPosition += offset;

                Stop();
                this.deltaTime = 0f;
                this.modelPosition = calibrationPoseSensorPosition;
                this.worldIMUPosition = calibrationPoseSensorPosition;
                this.previousIMUWorldRotation = Quaternion.Identity;
            }

            /// <summary>
            /// Advances the world-side state by one step from the matching hardware component; when
            /// none exists the sensor is left untouched, including its stored deltaTime.
            /// </summary>
            public void Update(SmartsuitProComponent smartsuitProComponent, float deltaTime)
            {
                MCUSensorComponent mcuSensorComponent = smartsuitProComponent.GetMCUComponentForSensorType(this.sensorType);
                if (mcuSensorComponent == null)
                {
                    return;
                }
                this.deltaTime = deltaTime;

                // update sensor information
                Quaternion rotation = mcuSensorComponent.entityWorldRotation;
                // Relative rotation since the previous call; the next line takes the change of
                // that delta, a second difference of orientation.
                Quaternion rotationDifference = Quaternion.Inverse(this.previousIMUWorldRotation) * rotation;
                this.worldIMURotationAcceleration = Quaternion.Inverse(this.worldIMURotationVelocity) * rotationDifference;
                this.worldIMURotationVelocity = rotationDifference;
                this.previousIMUWorldRotation = rotation;

                Vector3 oldFilteredAcceleration = this.worldIMUAcceleration;
                // A fixed downward offset of 1.010 is added before scaling by Physics.G, so the
                // stored acceleration is kept in units of G and converted on use.
                Vector3 remapOffset = Vector3Extensions.Down * 1.010f;
                this.worldIMUAcceleration = mcuSensorComponent.entityWorldAcceleration + remapOffset;

                Vector3 oldVelocity = this.worldIMUVelocity;
                Vector3 accelerationDV;
                // Trapezoid step on acceleration: with both old and new acceleration 0.5 upward
                // and deltaTime 0.01, the velocity gains (0.5G + 0.5G) * 0.01 * 0.5 = 0.005G.
                accelerationDV = ((this.worldIMUAcceleration * Physics.G) + (oldFilteredAcceleration * Physics.G)) * deltaTime * 0.5f;
                this.worldIMUVelocity += accelerationDV;

                Vector3 velocityDV;
                // Trapezoid step on velocity plus the velocity change times deltaTime; with
                // velocity going from 0 to 0.005G over 0.01, the position moves 0.000025G +
                // 0.00005G.
                velocityDV = ((this.worldIMUVelocity + oldVelocity) * deltaTime * 0.5f) + (accelerationDV * deltaTime);
                this.worldIMUPosition += velocityDV;
            }

            /// <summary>
            /// Samples the skeleton anchor and derives velocity by finite difference; it must run
            /// after the hip has been moved for the frame, as AdaptSensorsToModelPosition ensures.
            /// Example: an anchor that moved 0.02 in a 0.01 step gets a model velocity of 2.
            /// </summary>
            public void UpdateModelData()
            {
                Vector3 modelPosition = this.ModelIMUPosition;

                Vector3 modelVelocity = (modelPosition - this.modelPosition) / this.deltaTime;
                this.modelAcceleration = (modelVelocity - this.modelVelocity) / MathF.Sqrt(this.deltaTime);
                this.modelVelocity = modelVelocity;

                this.modelPosition = modelPosition;
            }

            /// <summary>
            /// Writes a stored snapshot back; the monkey values are copied into the existing
            /// monkeyModel instance, and isLocked and connectedSensors are left as they are.
            /// </summary>
            public void RetrieveModelData(JalvorixCaptureTools.SensorHub.SmartsuitPro.RichIMUSensorRuntimeData sensorData, JalvorixCaptureTools.SensorHub.SmartsuitPro.MonkeyData monkeyData)
            {
                this.modelPosition = sensorData.modelPosition;
                this.modelVelocity = sensorData.modelVelocity;
                this.modelAcceleration = sensorData.modelAcceleration;
                this.worldIMUPosition = sensorData.worldIMUPosition;
                this.worldIMUVelocity = sensorData.worldIMUVelocity;
                this.worldIMUAcceleration = sensorData.worldIMUAcceleration;
                this.worldIMURotationVelocity = sensorData.worldIMURotationVelocity;
                this.worldIMURotationAcceleration = sensorData.worldIMURotationAcceleration;
                this.previousIMUWorldRotation = sensorData.previousIMUWorldRotation;

                this.monkeyModel.position = monkeyData.position;
                this.monkeyModel.previousRelativeConctact = monkeyData.previousRelativeConctact;
                this.monkeyModel.contact = monkeyData.contact;
                this.monkeyModel.velocity = monkeyData.velocity;
                this.monkeyModel.acceleration = monkeyData.acceleration;
            }
        }

        /// <summary>
        /// IK rig built over the humanoid; ApplyKinematics and ApplyKneeDirectionNow pose its leg
        /// chains and ApplyKinematic reads the foot ends.
        /// </summary>
        private readonly JalvorixCaptureTools.SensorHub.SmartsuitPro.IKbody filteredActorKinematic;
        private readonly ILogger _logger;

        /// <summary>
        /// Equals bodyPosition plus the param cogOffset after every valid move;
        /// DetermineNewBodyPosition measures the body velocity against it.
        /// </summary>
        Vector3 centerOfGravity = Vector3.Zero;
        public readonly List<RichIMUSensor> sensors;
        /// <summary>
        /// Timestamp of the last Update in seconds; it is stored and restored here but not
        /// otherwise read.
        /// </summary>
        private float currentTime;

        /// <summary>
        /// Settling window after Reset: while positive, Update uses a fixed 0.01 step and zeroes
        /// all motion each frame, and each frame removes 0.1 from it, so roughly ten updates pass
        /// before real time steps are used.
        /// </summary>
        private float resetCooldownSeconds = 1f;

        public Vector3 bodyPosition { get; private set; } = Vector3.Zero;
        public Vector3 bodyVelocity { get; private set; } = Vector3.Zero;
        public Vector3 bodyAcceleration { get; private set; } = Vector3.Zero;

        readonly JalvorixCaptureTools.SensorHub.SmartsuitPro.BodyModelParam _param = new JalvorixCaptureTools.SensorHub.SmartsuitPro.BodyModelParam();

        /// <summary>
        /// Sensor chosen in each UpdateSensors call; null after Reset until the next Update.
        /// LinkDampSensors and WeightOfSensor dereference it, so they rely on UpdateSensors running
        /// earlier in the same Update.
        /// </summary>
        private RichIMUSensor lowestSensor;


        /// <summary>
        /// Smoothed gap between the tracked bone position and the skeleton bone; TrackerErrorTarget
        /// holds the raw, unsmoothed gap of the last frame.
        /// </summary>
        public Vector3 TrackerError { get; private set; } = Vector3.Zero;
        public Vector3 TrackerErrorTarget { get; private set; } = Vector3.Zero;

        /// <summary>
        /// Ramps by deltaTime per frame up to 1 while a tracker is attached and scales the tracker
        /// pull; with steps of 0.01 it reaches full weight after 100 frames.
        /// </summary>
        float _vpWeight;
        /// <summary>
        /// True only when the bone enum value lies inside the range tested here; any value outside
        /// counts as no tracker.
        /// </summary>
        private bool IsTrackerAttached => _param.trackerAttachedToBone >= 0 && (int)_param.trackerAttachedToBone < 69;

        /// <summary>
        /// Foot ends of the IK rig captured just before ApplyKinematic moves the legs, so they hold
        /// the pre-IK pose of the frame.
        /// </summary>
        public Vector3 leftFootPreIKPosition { get; private set; } = Vector3.Zero;
        public Vector3 rightFootPreIKPosition { get; private set; } = Vector3.Zero;

        /// <summary>
        /// Creates a sensor for every enum value except Unknown, each tied to its bone and the IMU
        /// anchor that the Newton component maps to it. The lookup cache must be built before the
        /// links, because link building uses sensor types only while damping later resolves them
        /// through the cache; Reset then puts everything in the calibration pose and starts the
        /// cooldown.
        /// </summary>
        public SensorBodyModel(NewtonComponent newtonComponent, Vector3 offset)
        {
            this._logger = Logger.GetLogger<SensorBodyModel>();
            this.newtonComponentReference.component = newtonComponent;
            this.humanoidComponentReference.component = newtonComponent.humanoidComponent;
            this.filteredActorKinematic = new JalvorixCaptureTools.SensorHub.SmartsuitPro.IKbody(this.HumanoidComponent);
            this.sensors = new List<RichIMUSensor>();
            foreach (JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType in Enum.GetValues(typeof(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType)))
            {
                if (sensorType != JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.Unknown)
                {
                    RichIMUSensor richSensor = new RichIMUSensor(
                        sensorType,
                        SmartsuitProComponent.ConvertMCUSensorTypeToHumanBodyBone(sensorType),
                        newtonComponent.imuTransformMap[sensorType].component);

                    this.sensors.Add(richSensor);
                }
            }

            this.ConstructRichSensorCache();
            this.ConstructConnectionLinks();

            this.currentTime = 0f;
            this.Reset(offset);
        }

        public void Update(SmartsuitProComponent smartsuitProComponent, JalvorixCaptureTools.SensorHub.SmartsuitPro.BodyModelParam inputParam)
        {
            this._param.CopyFrom(inputParam);

            // currentTime is taken from the component timestamp even when this call returns early
            // below.
            this.currentTime = smartsuitProComponent.timeStamp.GetSeconds();
            float deltaTime;
            // During the cooldown a fixed step of 0.01 is used; afterwards the param step is
            // capped at 1 second, and a zero or negative step ends the call before any sensor or
            // body state changes.
            if (this.resetCooldownSeconds > 0f)
            {
                deltaTime = 0.01f;
            } else
            {
                deltaTime = this._param.deltaTime.ClampFromAbove(1f);
                if (deltaTime <= 0f) return;
            }

            // The order matters: forward correction before integration, integration and ground
            // projection before foot locks and lowest-sensor use, hip movement before model data
            // refresh, and model data before damping and IK.
            this.UpdateSensorsForwardDirection(smartsuitProComponent, inputParam.TrackerCorrectionValue);
            this.UpdateSensors(smartsuitProComponent, deltaTime);

            this.UpdateLocksFromProvider();
            Vector3 hipSumUnaligned = this.SensorsWeightSumUnaligned();
            
            // Sensor positions are trusted unless the estimate's Z is exactly zero, in which case
            // DetermineNewBodyPosition lets the body coast on its velocity instead.
            this.DetermineNewBodyPosition(hipSumUnaligned, deltaTime, hipSumUnaligned.Z != 0f);
            this.AdaptSensorsToModelPosition();

            // Zeroes the motion produced during the cooldown so the body settles in the
            // calibration pose.
            if (this.resetCooldownSeconds > 0f)
            {
                Stop();
            }

            this.LinkDampSensors(deltaTime);

            if (_param.applyKinematic) this.ApplyKinematic();

            // Each frame removes ten times the step; with the cooldown step of 0.01 that is 0.1
            // per frame, and Clamp01 keeps the value from going below zero.
            this.resetCooldownSeconds = (this.resetCooldownSeconds - (deltaTime * 10f)).Clamp01();

            // Only bone values under this bound with a positive confidence drive the tracker
            // error; otherwise the error decays toward zero.
            if ((int)_param.trackerAttachedToBone < 23 && _param.TrackerConfidence > 0f)
            {
                TransformComponent boneTransform = this.HumanoidComponent.GetBoneEntity(_param.trackerAttachedToBone).transform;
                var trackerError = _param.trackerBonePosition - boneTransform.position;
                TrackerErrorTarget = trackerError;

                // Blends toward the new gap by the raw param step times confidence, so with a step
                // of 0.01 and confidence 1 it covers 1 percent of the remaining gap per frame.
                TrackerError = Vector3.Lerp(TrackerError, trackerError, _param.deltaTime * _param.TrackerConfidence);
            } else
            {
                TrackerErrorTarget = Vector3.Zero;
                // Fixed 1 percent decay per call, independent of the time step.
                TrackerError = Vector3.Lerp(TrackerError, Vector3.Zero, .01f);
            }
        }

        /// <summary>
        /// Shifts every stored position by amount so the model continues from the new place without
        /// the move being seen as velocity.
        /// </summary>
        public void Teleport(Vector3 amount, bool resetTracker = true)
        {
            if (resetTracker)
            {
                this.TrackerError = Vector3.Zero;
                this.TrackerErrorTarget = Vector3.Zero;
            } else
            {
                // Keeping the smoothed error while moving the target by the opposite amount lets
                // the tracker correction catch up gradually instead of being dropped.
                this.TrackerErrorTarget -= amount;
            }
            
            this.bodyPosition += amount;
            this.centerOfGravity += amount;

            this.leftFootPreIKPosition += amount;
            this.rightFootPreIKPosition += amount;

            foreach (RichIMUSensor s in this.sensors)
            {
                s.Teleport(amount);
            }
        }

        /// <summary>
        /// Restores the calibration pose, puts both feet in the locked state, clears motion and
        /// parameters, and restarts the cooldown and the tracker ramp.
        /// </summary>
        public void Reset(Vector3 offset)
        {
            this.bodyPosition = this.newtonComponentReference.component.GetCalibrationPoseTransform(HumanBodyBone.Hips).position;
            
            foreach (RichIMUSensor s in this.sensors)
            {
                s.Reset(this.newtonComponentReference.component.GetCalibrationPoseTransform(s.humanBodyBone), offset);
                // Feet start locked so the body is treated as standing on the first frames.
                if (s.sensorType.IsFoot()) s.isLocked = true;
            }

            this.bodyVelocity = Vector3.Zero;
            this.bodyAcceleration = Vector3.Zero;

            this.currentTime = 0f;
            // Stays null until the next Update chooses a lowest sensor; stored as index -1 if a
            // snapshot is taken before then.
            this.lowestSensor = null;

            this._param.Reset();

            // The offset is added here while bodyPosition keeps the plain calibration hip
            // position.
            this.centerOfGravity = this.bodyPosition + offset;
            this.resetCooldownSeconds = 1f;
            _vpWeight = 0;
            TrackerError = Vector3.Zero;

            leftFootPreIKPosition = Vector3.Zero;
            rightFootPreIKPosition = Vector3.Zero;
        }

        #region UPDATE
        /// <summary>
        /// Passes the correction value to each sensor's hardware component, skipping sensors that
        /// have none.
        /// </summary>
        private void UpdateSensorsForwardDirection(SmartsuitProComponent smartsuitProComponent, float correctionValue)
        {
            foreach (RichIMUSensor s in this.sensors)
            {
                MCUSensorComponent mcuSensorComponent = smartsuitProComponent.GetMCUComponentForSensorType(s.sensorType);
                if (mcuSensorComponent != null)
                {
                    mcuSensorComponent.SetForwardDirectionCorrection(correctionValue);
                }
            }
        }

        /// <summary>
        /// Integrates every sensor, then for hip, foot and hand sensors moves their ground-contact
        /// point and derives its velocity and acceleration, and finally picks the lowest sensor
        /// from the updated contacts.
        /// </summary>
        private void UpdateSensors(SmartsuitProComponent smartsuitProComponent, float deltaTime)
        {
            foreach (RichIMUSensor s in this.sensors)
            {
                s.Update(smartsuitProComponent, deltaTime);
                if (s.sensorType.IsFoot() || s.sensorType.IsHip() || s.sensorType.IsHand())
                {
                    MCUSensorComponent mcuSensorComponent = smartsuitProComponent.GetMCUComponentForSensorType(s.sensorType);
                    if (mcuSensorComponent != null)
                    {
                        // Lowest point of the bone's collider; its offset from the IMU anchor
                        // links the sensor to the point that touches the ground.
                        Vector3 lowestSensorPoint = this.NewtonComponent.boneMeshColliders[s.humanBodyBone].component.LowestPoint();

                        // Rotates last frame's contact offset, kept in sensor-local axes, by the
                        // current rotation, so turning the sensor swings the contact around it.
                        Vector3 rotatedsSensorContact =
                            mcuSensorComponent.entityWorldRotation.MultiplyWithVector(s.monkeyModel.previousRelativeConctact);

                        Vector3 monkeyContact = s.monkeyModel.contact;
                        Vector3 monkeyPosition = monkeyContact - rotatedsSensorContact;

                        Vector3 imu_bone_differenece = lowestSensorPoint - s.ModelIMUPosition;
                        // The contact is rebuilt from the new bone offset and forced onto Y = 0,
                        // then the position is re-derived from it. Example: a position at height
                        // 0.3 with a bone offset of -0.25 gives a contact at 0.05, flattened to 0,
                        // so the position becomes 0.25.
                        monkeyContact = monkeyPosition + imu_bone_differenece;
                        monkeyContact.Y = 0;
                        monkeyPosition = monkeyContact - imu_bone_differenece;

                        Vector3 previousMonkeyVelocity = s.monkeyModel.velocity;

                        // Finite differences over deltaTime; a 0.01 move in a 0.01 step gives a
                        // velocity of 1.
                        s.monkeyModel.velocity = (monkeyPosition - s.monkeyModel.position) / deltaTime;
                        s.monkeyModel.acceleration = (s.monkeyModel.velocity - previousMonkeyVelocity) / deltaTime;

                        s.monkeyModel.contact = monkeyContact;
                        s.monkeyModel.position = monkeyPosition;

                        // Stored in sensor-local axes by the inverse rotation so the next frame
                        // can re-rotate it with that frame's orientation.
                        s.monkeyModel.previousRelativeConctact = Quaternion.Inverse(mcuSensorComponent.entityWorldRotation).MultiplyWithVector(imu_bone_differenece);
                    }
                }
            }

            // Runs after all contacts are updated so the choice uses this frame's monkey
            // positions.
            this.FindAndSetLowestSensor();
        }

        /// <summary>
        /// Walks sensors in list order, keeping the last one that passes its test: a foot passes
        /// when its IMU-to-monkey height is under the running bound, which then drops to that
        /// sensor's world height, and a hip or hand sensor passes whenever it is reached.
        /// </summary>
        private void FindAndSetLowestSensor()
        {
            float minimumHeight = this.hipTransform.position.Y + DISABLED_SNAPSPACING_STEP_HEIGHT;

            foreach (RichIMUSensor s in this.sensors)
            {
                Vector3 sensorWorldPosition = s.ModelIMUPosition;
                Vector3 monkeyPosition = s.monkeyModel.position;

                Vector3 vectorFromIMUToMonkey = sensorWorldPosition - monkeyPosition;

                if (
                    minimumHeight > vectorFromIMUToMonkey.Y && s.sensorType.IsFoot() ||
                    (s.sensorType.IsHip() || s.sensorType.IsHand()))
                {
                    this.lowestSensor = s;
                    minimumHeight = sensorWorldPosition.Y;
                }
            }
        }

        /// <summary>
        /// Sets foot locks only when keys are in use; otherwise the locks keep whatever Reset or
        /// earlier frames set.
        /// </summary>
        private void UpdateLocksFromProvider()
        {
            if ( this._param.useKeys )
            {
                float footHeightDifference = this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot).modelPosition.Y - this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot).modelPosition.Y;
                // Feet closer than 0.1 in height count as level. Example with snapping off: left
                // at 0.05 and right at 0.2 give a difference of -0.15, so only the left foot may
                // lock; at 0.10 and 0.15 both may.
                bool isLimitedSpaced = Mathf.Abs(footHeightDifference) < 0.1f;
                if ( this._param.snapSpacing >= DISABLED_SNAPSPACING_STEP_HEIGHT )
                {
                    // Each computed lock is still gated by the param flag for that foot, so a foot
                    // the caller marks free never locks.
                    bool lockLeft = isLimitedSpaced || footHeightDifference <= 0f;
                    this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot).isLocked = this._param.leftFoot && lockLeft;
                    bool lockRight = isLimitedSpaced || footHeightDifference > 0f;
                    this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot).isLocked = this._param.rightFoot && lockRight;
                } else
                {
                    // With snapping on, the param flags alone decide the locks.
                    this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot).isLocked = this._param.leftFoot;
                    this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot).isLocked = this._param.rightFoot;
                }
            }
        }

        private Vector3 CalculateWorldModelDifference(RichIMUSensor sensor)
        {
            return sensor.worldIMUPosition - sensor.ModelIMUPosition;
        }

        /// <summary>
        /// Estimates the hip's world position as the skeleton hip plus the mean world-minus-model
        /// offset, taken over all sensors or over both feet only. Example: foot offsets (0.1,0,0)
        /// and (0.3,0,0) with the hip at (0,1,0) give (0.2,1,0).
        /// </summary>
        private Vector3 SensorsWeightSumUnaligned()
        {
            Vector3 hipSum = new Vector3();

            if (this._param.useMultiSensor)
            {
                int sensorCount = 0;
                foreach (RichIMUSensor richIMU in this.sensors)
                {
                    hipSum += CalculateWorldModelDifference(richIMU);
                    sensorCount++;
                }

                // Every sensor in the list contributes, so this is the plain mean over the whole
                // list.
                hipSum /= sensorCount;
            } else
            {
                {
                    RichIMUSensor leftFootSensor = this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot);
                    hipSum = leftFootSensor.worldIMUPosition - leftFootSensor.ModelIMUPosition;

                    RichIMUSensor rightFootSensor = this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot);
                    hipSum += rightFootSensor.worldIMUPosition - rightFootSensor.ModelIMUPosition;

                    float divisor = 2f;
                    hipSum /= divisor;
                }
            }

            // Adding the current hip position turns the averaged offset into a target hip position
            // rather than a displacement.
            hipSum += this.hipTransform.position;

            return hipSum;
        }

        /// <summary>
        /// Moves the body toward the sensor estimate and writes the result to the hip bone; the new
        /// center of gravity follows only if the result is a valid vector.
        /// </summary>
        private void DetermineNewBodyPosition(Vector3 hipSum, float deltaTime, bool trustSensors = true)
        {
            // save the old velocity
            Vector3 oldVelocity = this.bodyVelocity;

            if (trustSensors)
            {
                // Velocity needed to reach the estimate in one step; with the estimate 0.02 ahead
                // of the center of gravity and deltaTime 0.01 it is 2.
                Vector3 currentVelocity = (hipSum + this._param.cogOffset - this.centerOfGravity) / deltaTime;
                this.bodyVelocity = currentVelocity;

                // With no foot locked the body is airborne, so the measured velocity is blended
                // with a gravity projection and the position is pulled toward the estimate.
                if (!this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot).isLocked && 
                    !this.GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot).isLocked)
                {
                    Vector3 gravityOver1Frame = oldVelocity;
                    gravityOver1Frame.Y -= ( deltaTime * Physics.G);

                    // calculate exponential gravity decay based on the gravity movement and the deltatime
                    // The difference between the projected gravity for one frame and the actual current velocity provides the dynamic movement velocity.             
                    float expDecayForOneSec = (1f - deltaTime);

                    // Weight 1 - deltaTime on the measured velocity: at a step of 0.01 the result
                    // is 99 percent measured and 1 percent gravity-projected, so a larger step
                    // gives gravity more influence.
                    this.bodyVelocity = Vector3.Lerp(
                        gravityOver1Frame,
                        this.bodyVelocity,
                        expDecayForOneSec);

                    // And then we add the exponentially decaying velocity to the center of gravity and the offset.
                    // We then finally lerp between the to move it closer to torso as the legs cannot have a realy high velocity 
                    this.bodyPosition = Vector3.Lerp(this.centerOfGravity + this.bodyVelocity * deltaTime - this._param.cogOffset, hipSum, deltaTime);
                } else
                {
                    // With a foot locked the position simply follows the measured velocity, which
                    // lands it exactly on the estimate minus the cogOffset.
                    this.bodyPosition += this.bodyVelocity * deltaTime;
                }
            } else
            {
                // Without a sensor estimate the body coasts on its previous velocity, whose Y is
                // lowered by deltaTime squared times Physics.G.
                this.bodyVelocity = new Vector3(this.bodyVelocity.X, this.bodyVelocity.Y - ( deltaTime * deltaTime * Physics.G), this.bodyVelocity.Z);

                this.bodyPosition += this.bodyVelocity * deltaTime;
            }

            // calculate the acceleration of the cog from its velocity over deltaTime
            this.bodyAcceleration = (this.bodyVelocity - oldVelocity) / MathF.Sqrt(deltaTime);

            // On an invalid result the body is reset to unit Y at rest and the method returns
            // before touching the hip transform or the center of gravity.
            if (!ValidateBodyPosition())
            {
                return;
            }

            // we adapt the model to use the new calcuated position
            this.hipTransform.position = this.bodyPosition;
            // Keeps the invariant that the center of gravity is the body position plus cogOffset,
            // which the next frame's velocity is measured against.
            this.centerOfGravity = this.bodyPosition + this._param.cogOffset;
        }


        /// <summary>
        /// Run after the hip has moved so each sensor's model data reflects the new skeleton pose.
        /// </summary>
        private void AdaptSensorsToModelPosition()
        {
            foreach (RichIMUSensor s in this.sensors)
            {
                s.UpdateModelData();
            }
        }

        /// <summary>
        /// Zeroes body motion and every sensor's motion while leaving all positions in place.
        /// </summary>
        private void Stop()
        {
            this.bodyAcceleration = Vector3.Zero;
            this.bodyVelocity = Vector3.Zero;
            
            foreach (RichIMUSensor s in this.sensors)
            {
                s.Stop();
            }
        }
        #endregion

        /// <summary>
        /// Pulls each sensor's world position toward consistency with its linked neighbours and the
        /// tracker, handles locked feet against their ground contact, then enforces distance limits
        /// between foot and chest pairs.
        /// </summary>
        private void LinkDampSensors(float deltaTime)
        {
            // The ramp advances every frame but drops to zero at once when no tracker is attached,
            // so reattaching starts it over.
            _vpWeight = (_vpWeight + deltaTime).Clamp01();
            if (!IsTrackerAttached)
            {
                _vpWeight = 0;
            }

            // All adjustments are computed before any is applied, so every sensor is measured
            // against its neighbours' positions from before this damping pass.
            Span<Vector3> positionAdjustments = stackalloc Vector3[this.sensors.Count];
            this.ComputePositionAdjustmentsForDamping(positionAdjustments);
            for (int i = 0, sensorCount = this.sensors.Count; i < sensorCount; i++)
            {
                RichIMUSensor sensor = this.sensors[i];
                if (sensor.sensorType.IsFoot())
                {
                    // A locked foot is only held to the ground while a foot is also the lowest
                    // sensor; otherwise it is damped like a free foot.
                    if (sensor.isLocked && lowestSensor.sensorType.IsFoot())
                    {
                        sensor.worldIMUVelocity = sensor.monkeyModel.velocity;
                        float heightDifference = sensor.worldIMUPosition.Y - sensor.monkeyModel.position.Y;
                        // Snaps the foot's height above its contact to a multiple of snapSpacing.
                        // Example: a difference of 0.27 with spacing 0.25 rounds 1.08 to 1, giving
                        // 0.25; a spacing of zero or less keeps the raw difference.
                        if (this._param.snapSpacing > 0) heightDifference = Mathf.RoundToInt(heightDifference / this._param.snapSpacing) * this._param.snapSpacing;
                        if (this._param.snapLocking)
                        {
                            // Snap locking sets the height at once; otherwise it moves 10 times
                            // the step of the way per frame, which is 10 percent at a step of
                            // 0.01.
                            sensor.worldIMUPosition.Y = heightDifference + sensor.monkeyModel.position.Y;
                        } else
                        {
                            // lerp to snapped position over 100ms
                            sensor.worldIMUPosition.Y = Mathf.Lerp(sensor.worldIMUPosition.Y, heightDifference + sensor.monkeyModel.position.Y, 10f * deltaTime);
                        }
                    } else
                    {
                        // Free feet are only damped vertically, so their horizontal travel comes
                        // from integration alone.
                        sensor.worldIMUVelocity.Y = Mathf.Lerp(sensor.worldIMUVelocity.Y, sensor.modelVelocity.Y, deltaTime);
                        sensor.worldIMUPosition.Y -= positionAdjustments[i].Y;
                    }
                } else
                {
                    // Non-foot sensors blend velocity toward the model velocity by 10 times the
                    // step and take the full neighbour adjustment on all axes.
                    sensor.worldIMUVelocity = Vector3.Lerp(sensor.worldIMUVelocity, sensor.modelVelocity, deltaTime * 10f);
                    sensor.worldIMUPosition -= positionAdjustments[i];
                }
            }

            // Keeps the two feet's world separation within the listed limits of their model
            // separation; see ConstrainMotionOf for how the limits apply.
            this.ConstrainMotionOf(
                GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot),
                GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot),
                deltaTime, maximum: 0.14f, minimum: 0.01f);
            // Chest-to-foot pairs move only the foot, as slaveB makes the second sensor the one
            // corrected.
            this.ConstrainMotionOf(
                GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightChest),
                GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot),
                deltaTime, maximum: 0.1f, minimum: 0.01f, slaveB: true);
            this.ConstrainMotionOf(
                GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftChest),
                GetRichSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot),
                deltaTime, maximum: 0.1f, minimum: 0.01f, slaveB: true);
        }
        /// <summary>
        /// Runs the leg IK with caller-supplied targets, skipping the sensor-derived targets that
        /// ApplyKinematic computes.
        /// </summary>
        public void ApplyKinematicNow(Vector3 leftFootTarget, Vector3 rightFootTarget)
        {
            this.ApplyKinematics(leftFootTarget, rightFootTarget);
        }

        /// <summary>
        /// Converts the IK positions from parentSpaceTransform to world space, aims each knee with
        /// TwistTarget for the given direction angle, and places each leg target along the
        /// hip-to-target line at the distance TargetDistance gives for the bend angle.
        /// </summary>
        public void ApplyKneeDirectionNow(TransformComponent parentSpaceTransform, Vector3 leftIKPosition, Vector3 rightIKPosition, float leftDirectionAngle, float rightDirectionAngle, float leftBendAngle, float rightBendAngle)
        {
            Vector3 leftTarget = parentSpaceTransform.TransformPoint(leftIKPosition);
            Vector3 rightTarget = parentSpaceTransform.TransformPoint(rightIKPosition);

            Vector3 leftLegPivot = this.filteredActorKinematic.LeftLeg.upper.position;
            Vector3 rightLegPivot = this.filteredActorKinematic.RightLeg.upper.position;

            Vector3 leftLegPoleTarget = leftLegPivot + TwistTarget(this.filteredActorKinematic.LeftLeg, leftTarget, leftDirectionAngle);
            Vector3 rightLegPoleTarget = rightLegPivot + TwistTarget(this.filteredActorKinematic.RightLeg, rightTarget, rightDirectionAngle);

            float leftTargetDistance = TargetDistance(this.filteredActorKinematic.LeftLeg, leftBendAngle);
            // Only the direction to the requested target is kept; the reach is set by the bend
            // angle instead of by the target's distance.
            Vector3 leftLegTarget = leftLegPivot + (Vector3.Normalize(leftTarget - leftLegPivot) * leftTargetDistance);
            float rightTargetDistance = TargetDistance(this.filteredActorKinematic.RightLeg, rightBendAngle);
            Vector3 rightLegTarget = rightLegPivot + (Vector3.Normalize(rightTarget - rightLegPivot) * rightTargetDistance);

            RePose(this.filteredActorKinematic.LeftLeg, leftLegTarget, leftLegPoleTarget, autoKnee: false);
            RePose(this.filteredActorKinematic.RightLeg, rightLegTarget, rightLegPoleTarget, autoKnee: false);
        }

        /// <summary>
        /// Records the pre-IK foot positions, then poses the legs toward targets derived from the
        /// integrated foot sensors.
        /// </summary>
        private void ApplyKinematic()
        {
            this.leftFootPreIKPosition = this.filteredActorKinematic.LeftLeg.end.position;
            this.rightFootPreIKPosition = this.filteredActorKinematic.RightLeg.end.position;

            Vector3 leftFootTarget = this.GetFootIKTarget(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftFoot);
            Vector3 rightFootTarget = this.GetFootIKTarget(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightFoot);

            this.ApplyKinematics(leftFootTarget, rightFootTarget);
        }

        private void ApplyKinematics(Vector3 leftFootTarget, Vector3 rightFootTarget)
        {
            Vector3 pelvis = hipTransform.position;
            // Pole from the pelvis to the midpoint of the two foot targets, shared by both legs.
            Vector3 pole = (leftFootTarget + rightFootTarget) * 0.5f - pelvis;
            // When the pole cannot be normalized, as for targets centered on the pelvis, no leg is
            // posed this frame.
            if (!pole.NormalizeSafe()) return;

            if ( this._param.useSoftIK )  //cannot apply twist adjustment with normalized pole anymore, caused knee glitching forward to back
            {
                Pose(this.filteredActorKinematic.LeftLeg, leftFootTarget);
                Pose(this.filteredActorKinematic.RightLeg, rightFootTarget);
            } else
            {
                Pose(this.filteredActorKinematic.LeftLeg, leftFootTarget, pole); // orient the knee between legs
                Pose(this.filteredActorKinematic.RightLeg, rightFootTarget, pole); // orient the knee between legs

                Pose(this.filteredActorKinematic.LeftLeg, leftFootTarget); // keep the foot horizontally aligned
            }
        }

        /// <summary>
        /// Reads the current twist of each leg chain of the IK rig.
        /// </summary>
        public void GetLegTwistAngles(out float leftTwist, out float rightTwist)
        {
            leftTwist = TwistAngle(this.filteredActorKinematic.LeftLeg);
            rightTwist = TwistAngle(this.filteredActorKinematic.RightLeg);
        }

        /// <summary>
        /// Where the foot bone should be according to the integrated sensor: its world position
        /// plus the bone's offset from the IMU anchor. Example: world at (1,0.1,0), anchor at
        /// (0.9,0.1,0), bone at (0.9,0.05,0) gives (1,0.05,0).
        /// </summary>
        public Vector3 GetFootIKTarget(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType)
        {
            RichIMUSensor richSensor = GetRichSensor(sensorType);
            TransformComponent boneTransform = this.HumanoidComponent.GetBoneEntity(richSensor.humanBodyBone).transform;

            return richSensor.worldIMUPosition + (boneTransform.position - richSensor.ModelIMUPosition);
        }

        /// <summary>
        /// For each sensor, averages how far its world-minus-model offset differs from those of its
        /// linked sensors, weighted by WeightOfSensor, plus an optional tracker term. Subtracting
        /// the result pulls the sensor's offset toward its neighbours'. Example: offset (0.1,0,0)
        /// with neighbours at (0,0,0) weight 1 and (0.2,0,0) weight 0 gives an adjustment of
        /// (0.1,0,0), matching the weighted neighbour.
        /// </summary>
        private void ComputePositionAdjustmentsForDamping(Span<Vector3> positionAdjustments)
        {
            for (int sensorIndex = 0, sensorCount = this.sensors.Count; sensorIndex < sensorCount; sensorIndex++)
            {
                RichIMUSensor sensor = this.sensors[sensorIndex];

                Vector3 modelDifferencePositionSum = Vector3.Zero;
                float weightSum = 0f;

                // calculate the "modelDifferencePositionSum" and "weightSum"
                { // this could be done in a way faster way if we could use the position of the IMUs directly
                    TransformComponent sensorBoneTransform = this.HumanoidComponent.GetBoneEntity(sensor.humanBodyBone).transform;

                    // caluclate the this sensor's position difference between world space and model space
                    Vector3 sensorModelPosition = sensor.ModelIMUPosition;
                    Vector3 sensorModelWordldDifference = sensor.worldIMUPosition - sensorModelPosition;

                    for (int i = 0; i < sensor.connectedSensors.Length; i++)
                    {
                        // get the other sensor (which is connected with a bone attached to this sensor)
                        RichIMUSensor connectedSensor = this.GetRichSensor(sensor.connectedSensors[i]);

                        // if the connected sensor isn't null (which shouldn't occur)
                        if (this.HumanoidComponent.GetBoneEntity(connectedSensor.humanBodyBone)?.transform != null)
                        {
                            // calculate the difference between the connected sensor's model position and its world position
                            Vector3 connectedSensorModelPosition = connectedSensor.ModelIMUPosition;
                            Vector3 connectedSensorModelWordldDifference = connectedSensor.worldIMUPosition - connectedSensorModelPosition;

                            // calculate the position difference between one and another sensor's difference
                            Vector3 relaxDirection = (sensorModelWordldDifference) - (connectedSensorModelWordldDifference);

                            // determine the weight of the connected sensor
                            float weight = this.WeightOfSensor(sensor.sensorType, connectedSensor.sensorType);
                            if (this.IsTrackerAttached)
                            {
                                // With a tracker attached each link weight moves a third of the
                                // way toward 0.5: 1 becomes about 0.833, 0 becomes about 0.167 and
                                // 0.5 stays 0.5.
                                weight = LerpUnclamped(weight, 0.5f, 1f / 3);
                            }
                            modelDifferencePositionSum += relaxDirection * weight;
                            weightSum += weight;
                        }
                    }

                    // Only the sensor on the tracked bone gets this term, which pulls its world
                    // position toward the tracker position shifted by the anchor's offset from the
                    // bone.
                    if (_param.trackerAttachedToBone == sensor.humanBodyBone)
                    {
                        var sensorBonePosition = sensorBoneTransform.position;
                        Vector3 sensorModelDifferenceToWorldPosition = sensorModelPosition - sensorBonePosition;
                        Vector3 t = _param.trackerBonePosition + sensorModelDifferenceToWorldPosition;
                        var dif = sensor.worldIMUPosition - t;

                        // With snapping off the tracker does not correct height at all; with
                        // snapping on its height error is scaled by the level confidence.
                        if (_param.snapSpacing >= DISABLED_SNAPSPACING_STEP_HEIGHT)
                        {
                            dif.Y = 0;
                        } else
                        {
                            dif.Y *= _param.TrackerLevelConfidence;
                        }
                        // Up to three times a link weight at full ramp and confidence, so the
                        // tracker can outweigh the links.
                        var weight = _vpWeight * 3f * _param.TrackerConfidence;
                        modelDifferencePositionSum += dif * weight;
                        weightSum += weight;
                    }
                }

                // calculate the position adjustment for this frame
                if (weightSum > 0f)
                {
                    // Weighted mean of the pulls; a sensor with no weighted links and no tracker
                    // term gets no adjustment.
                    positionAdjustments[sensorIndex] = modelDifferencePositionSum / weightSum;
                } else
                {
                    positionAdjustments[sensorIndex] = Vector3.Zero;
                }
            }
        }

        /// <summary>
        /// Link weight used by damping: within one branch, a lower-body sensor follows only links
        /// whose count is at least its own and any other sensor only links whose count is at most
        /// its own; torso pairs and the head use fixed weights; everything else gets 0.5.
        /// </summary>
        private float WeightOfSensor(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType, JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType connectedSensorType)
        {
            int linkCount = JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.GetLink(sensorType);
            int connectedLinkCount = JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.GetLink(connectedSensorType);
            bool isHeadOrArmLocked = !lowestSensor.sensorType.IsFoot();

            if ( 
                JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.GetBranch(sensorType) == 
                JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.GetBranch(connectedSensorType) 
                && linkCount > 0 
                && connectedLinkCount > 0 )
            {
                // Example: a lower-body sensor with link count 2 gets weight 1 toward a connected
                // sensor with count 3 and 0 toward one with count 1.
                if (JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.IsLowerBody(sensorType))
                {
                    if (linkCount <= connectedLinkCount)
                    {
                        return 1.0f;
                    }
                    return 0.0f;
                }

                if (linkCount >= connectedLinkCount)
                {
                    return 1.0f;
                }
                return 0.0f;
            }

            // Torso pairs on different branches: equal link counts on the same body half give 0.5,
            // as does any frame where the lowest sensor is not a foot; otherwise an upper-body
            // sensor follows fully and a lower-body one not at all.
            if (
                JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.IsTorso(sensorType) && 
                JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.IsTorso(connectedSensorType) )
            {
                // different branch
                if (linkCount == connectedLinkCount && JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.IsLowerBody(sensorType) == JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.IsLowerBody(connectedSensorType))
                {
                    return 0.5f;
                }

                if (isHeadOrArmLocked)
                {
                    return .5f;
                }

                if ( JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.IsUpperBody(sensorType) )
                {
                    return 1f;
                }

                return 0.0f;
            }

            // The head takes its full correction from each linked shoulder.
            if (JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorTypeHelper.IsHead(sensorType))
            {
                return 1f;
            }

            return 0.5f;
        }

        /// <summary>
        /// Moves the pair's world positions so their separation drifts back toward the model
        /// separation. A gap at or under minimum is ignored; the rest, shortened by minimum, is
        /// eased by deltaTime while under maximum, and beyond maximum the excess is removed at
        /// once. Example with minimum 0.01 and maximum 0.14: a gap of 0.1 becomes 0.09 times
        /// deltaTime; a gap of 0.2 becomes a 0.06 step.
        /// </summary>
        private void ConstrainMotionOf(RichIMUSensor sensorA, RichIMUSensor sensorB, float deltaTime, float maximum = 0.15f, float minimum = 0f, bool IgnoreLocks = false, bool slaveB = false)
        {
            Vector3 sensorsModelDifference = sensorA.modelPosition - sensorB.modelPosition;
            Vector3 worldDif = sensorA.worldIMUPosition - sensorB.worldIMUPosition;
            // Zero when the world separation equals the model separation; the direction points
            // from the world separation to the model one.
            Vector3 relaxPath = sensorsModelDifference - worldDif;

            float relaxPathMagnitude = relaxPath.Magnitude();
            if (relaxPathMagnitude <= minimum) return;

            if (minimum > 0f)
            {
                relaxPath -= Vector3.Normalize(relaxPath) * minimum;
            }

            if (relaxPathMagnitude < maximum)
            {
                relaxPath *= deltaTime;
            } else
            {
                relaxPath = relaxPath.ClampMagnitude(relaxPathMagnitude - maximum);
            }

            // In slave mode only B moves, and a locked B takes just a tenth of the step.
            if (slaveB)
            {
                if (sensorB.isLocked) relaxPath *= .1f;
                sensorB.worldIMUPosition -= relaxPath;
            } else
            {
                // Equal lock states split the step half and half; otherwise the locked sensor
                // stays and the free one takes the whole step, unless IgnoreLocks moves both.
                if (sensorA.isLocked == sensorB.isLocked) relaxPath *= .5f;

                if (IgnoreLocks || !sensorA.isLocked || sensorB.isLocked)
                    sensorA.worldIMUPosition += relaxPath;

                if (IgnoreLocks || sensorA.isLocked || !sensorB.isLocked)
                    sensorB.worldIMUPosition -= relaxPath;
            }
        }


        /// <summary>
        /// Returns false and puts the body at unit Y at rest when the position is not a valid
        /// vector; the caller then skips writing the hip and center of gravity.
        /// </summary>
        private bool ValidateBodyPosition()
        {
            if (!this.bodyPosition.IsVectorValid())
            {
                this._logger.Warning("BodyPosition is not valid. Stopping current motion.");
                this.bodyPosition = Vector3.UnitY;
                this.bodyVelocity = Vector3.Zero;
                this.bodyAcceleration = Vector3.Zero;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated type, so each sensor type must appear once in the
        /// list, which the constructor's enum walk provides.
        /// </summary>
        private void ConstructRichSensorCache()
        {
            Dictionary<JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType, RichIMUSensor> dict = new Dictionary<JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType, RichIMUSensor>();
            foreach (RichIMUSensor richIMUSensor in this.sensors)
            {
                dict.Add(richIMUSensor.sensorType, richIMUSensor);
            }
            this.sensorTypeToRichSensorMap = dict;
        }

        /// <summary>
        /// Gives each sensor its neighbour types: the head links to both shoulders, torso sensors
        /// get a fixed set, and limb sensors link to the enum values just before and after their
        /// own.
        /// </summary>
        private void ConstructConnectionLinks()
        {
            foreach (RichIMUSensor richIMUSensor in this.sensors)
            {
                JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType = richIMUSensor.sensorType;
                if (sensorType != JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.Unknown)
                {
                    if (richIMUSensor.sensorType.IsHead())
                    {
                        richIMUSensor.connectedSensors = this.GetConnectionLinksForHead(sensorType);
                    } else if (richIMUSensor.sensorType.IsTorso())
                    {
                        richIMUSensor.connectedSensors = this.GetConnectionLinksForTorso(sensorType);
                    } else
                    {
                        richIMUSensor.connectedSensors = this.GetConnectionLinksForLimb(sensorType);
                    }
                }
            }
        }

        private JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[] GetConnectionLinksForHead(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType)
        {
            JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[] links = new JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[2];
            links[0] = JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftShoulder;
            links[1] = JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightShoulder;
            return links;
        }

        /// <summary>
        /// Each torso sensor links to its opposite-side partner, the next torso sensor on its side
        /// and a shoulder or upper leg; any other torso type throws.
        /// </summary>
        private JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[] GetConnectionLinksForTorso(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType)
        {
            List<JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType> list = new List<JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType>();
            switch (sensorType)
            {
                case JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightChest:
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftChest);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightShoulder);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightHip);
                    break;
                case JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightHip:
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftHip);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightChest);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightUpperLeg);
                    break;
                case JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftHip:
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftUpperLeg);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftChest);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightHip);
                    break;
                case JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftChest:
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftHip);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.LeftShoulder);
                    list.Add(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.RightChest);
                    break;
                default:
                    throw new Exception(string.Format("Unexpected torso sensor type '{0}'", sensorType));
            }
            return list.ToArray();

        }

        /// <summary>
        /// Relies on limb sensors along a chain having consecutive byte values: the value below is
        /// the parent and must be known, and the value above is a child only when it converts to a
        /// known type, so a chain end gets one link.
        /// </summary>
        private JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[] GetConnectionLinksForLimb(JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType sensorType)
        {
            byte sensorByte = sensorType.ConvertToByte();
            JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType parentType = ((byte)(sensorByte - 1)).ConvertToSmartsuitMCUSensorType();
            JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType childType = ((byte)(sensorByte + 1)).ConvertToSmartsuitMCUSensorType();
            if (parentType == JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.Unknown)
            {
                throw new Exception(string.Format("parentType is unexpectedly Unknown for sensorType '{0}'", sensorType));
            }
            if (childType != JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType.Unknown)
            {
                return new JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[2]
                {
                parentType,
                childType
                };
            }
            return new JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitMCUSensorType[1]
            {
            parentType
            };
        }

        public SensorBodyModelRuntimeData StoreRuntimeState(Time actionLocalTime)
        {
            // Snapshots body, tracker and per-sensor state; the lowest sensor is saved as its list
            // index, -1 when none is set, and only the listed parameter fields go into a new
            // parameter object.
            SensorBodyModelRuntimeData runtimeData = new SensorBodyModelRuntimeData 
            { 
                bodyPosition = this.bodyPosition,
                bodyVelocity = this.bodyVelocity,
                bodyAcceleration = this.bodyAcceleration,
                currentTime = this.currentTime,
                localTime = (float)actionLocalTime, 
                lowestSensor = this.sensors.FindIndex((RichIMUSensor e) => { return e == this.lowestSensor; }),
                param = this._param != null ? new JalvorixCaptureTools.SensorHub.SmartsuitPro.BodyModelParam
                {
                    leftFoot = this._param.leftFoot,
                    rightFoot = this._param.rightFoot,
                    useKeys = this._param.useKeys,
                    snapLocking = this._param.snapLocking,
                    snapSpacing = this._param.snapSpacing,
                    trackerBonePosition = this._param.trackerBonePosition,
                    trackerBoneRotation = this._param.trackerBoneRotation,
                    trackerAttachedToBone = this._param.trackerAttachedToBone,
                    cogOffset = this._param.cogOffset
                } : new JalvorixCaptureTools.SensorHub.SmartsuitPro.BodyModelParam(),
                centerOfGravity = this.centerOfGravity,
                resetCooldownSeconds = this.resetCooldownSeconds,
                vpWeight = this._vpWeight,
                trackerError = TrackerError,
                leftFootPreIKPosition = this.leftFootPreIKPosition,
                rightFootPreIKPosition = this.rightFootPreIKPosition,
                hipsPosition = this.hipTransform.localPosition,
                hipsRotation = this.hipTransform.localRotation,
            };
            // Sensor data is added in list order, which RestoreRuntimeState relies on to match
            // entries by index.
            foreach (RichIMUSensor sensor in this.sensors)
            {
                runtimeData.sensorsData.Add(new JalvorixCaptureTools.SensorHub.SmartsuitPro.RichIMUSensorRuntimeData 
                { 
                    modelPosition = sensor.modelPosition,
                    modelVelocity = sensor.modelVelocity,
                    modelAcceleration = sensor.modelAcceleration,
                    worldIMUPosition = sensor.worldIMUPosition,
                    worldIMUVelocity = sensor.worldIMUVelocity,
                    worldIMUAcceleration = sensor.worldIMUAcceleration,
                    worldIMURotationVelocity = sensor.worldIMURotationVelocity,
                    worldIMURotationAcceleration = sensor.worldIMURotationAcceleration,
                    previousIMUWorldRotation = sensor.previousIMUWorldRotation
                });
                // The monkey data is cloned so later frames do not change the snapshot.
                runtimeData.monkeyDatas.Add(sensor.monkeyModel.Clone());
            }
            return runtimeData;
        }

        /// <summary>
        /// Restores a snapshot taken by StoreRuntimeState; a null snapshot, or one with a different
        /// sensor count, leaves the model unchanged.
        /// </summary>
        public void RestoreRuntimeState(SensorBodyModelRuntimeData runtimeData)
        {
            if (runtimeData != null)
            {
                if(runtimeData.sensorsData.Count == this.sensors.Count)
                {

                    this.bodyPosition = runtimeData.bodyPosition;
                    for(int i =0;i < this.sensors.Count; i++)
                    {
                        this.sensors[i].RetrieveModelData(runtimeData.sensorsData[i], runtimeData.monkeyDatas[i]);
                    }
                    this.bodyVelocity = runtimeData.bodyVelocity;
                    this.bodyAcceleration = runtimeData.bodyAcceleration;
                    this.currentTime = runtimeData.currentTime;
                    // Index -1 maps back to no lowest sensor, which must be set again by an Update
                    // before damping runs.
                    this.lowestSensor = runtimeData.lowestSensor >= 0 ? this.sensors[runtimeData.lowestSensor] : null;
                    this._param.CopyFrom(runtimeData.param);
                    this.centerOfGravity = runtimeData.centerOfGravity;
                    this.resetCooldownSeconds = runtimeData.resetCooldownSeconds;
                    _vpWeight = runtimeData.vpWeight;
                    TrackerError = runtimeData.trackerError;
                    this.leftFootPreIKPosition = runtimeData.leftFootPreIKPosition;
                    this.rightFootPreIKPosition = runtimeData.rightFootPreIKPosition;
                    // The hip transform is written in local space from the stored body position
                    // and hips rotation.
                    this.hipTransform.SetLocalPosition(runtimeData.bodyPosition);  
                    this.hipTransform.SetLocalRotation(runtimeData.hipsRotation); 
                }
            } 
        }
    }
}
