/*
 * Estimates world positions for a set of body-worn motion sensors and ties them to a humanoid
 * skeleton. The constructor creates one RichIMUSensor for every sensor type except Unknown,
 * indexes the sensors by type, links each one to its neighbours, and resets them all to the
 * calibration pose. Each sensor integrates its own acceleration and runs it through a Kalman
 * filter. For feet, a ground-contact model is kept up to date. The private steps then blend the
 * differences between sensor and model positions into a hip position, pull neighbouring sensors
 * toward each other, and pose both legs with IK toward targets derived from the foot sensors. The
 * sensors list, the lock flags and the single BodyModelParam instance are the state these steps
 * share. StoreRuntimeState and RestoreRuntimeState copy that state out and back in, matching
 * sensors by list index.
 */
using System;
using System.Numerics;
using Entities.Animation.Layers.PostProcess;
using Entities.Helper;
using EntityMathematics;
using EntityTypes;
using EntityTypes.Animation;
using Entities.Animation;
using System.Collections.Generic;
using Entities.HumanBodyVelocities;
using Entities.Abstractions.Helper;
using Serilog;
using EntityMathematics.Extensions;
using Entities.Components.LiveInput;
using Entities.Components;
using Entities.Components.Reference;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
   
    /// <summary>
    /// The model keeps its state in the fields below and in each RichIMUSensor, and it hands
    /// snapshots out as SensorBodyModelRuntimeData.
    /// </summary>
    [Obsolete("Very Old - remove if possible")]
    public class old_SensorBodyModel : ISensorBodyModel<SensorBodyModelRuntimeData>
    {
        #region Constants
        /// <summary>
        /// ComputePositionAdjustmentsForDamping compares snapSpacing against this value. At this
        /// spacing or above, the tracker's vertical pull is dropped entirely instead of being
        /// scaled by TrackerLevelConfidence.
        /// </summary>
        public const float DISABLED_SNAPSPACING_STEP_HEIGHT = 100f;
        #endregion

        public NewtonComponent NewtonComponent => newtonComponentReference.component;
        public HumanoidComponent HumanoidComponent => humanoidComponentReference.component;
        /// <summary>
        /// The public NewtonComponent and HumanoidComponent properties read through these
        /// references, and the constructor fills them before anything else touches the skeleton.
        /// </summary>
        private ComponentReference<NewtonComponent> newtonComponentReference { get; set; } = new ComponentReference<NewtonComponent>();
        private ComponentReference<HumanoidComponent> humanoidComponentReference { get; set; } = new ComponentReference<HumanoidComponent>();

        /// <summary>
        /// Returns null when the humanoid or its Hips bone is missing. SensorsWeightSumUnaligned,
        /// DetermineNewBodyPosition and the runtime-state methods dereference it directly, so they
        /// need a Hips bone.
        /// </summary>
        private TransformComponent hipTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.Hips)?.transform;
        private TransformComponent leftLegTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.LeftLowerLeg)?.transform;
        private TransformComponent rightLegTransform => HumanoidComponent?.GetBoneEntity(HumanBodyBone.RightLowerLeg)?.transform;

        /// <summary>
        /// Built once by ConstructRichSensorCache. GetRichSensor uses the dictionary indexer, so
        /// asking for a type with no sensor, such as Unknown, throws KeyNotFoundException.
        /// </summary>
        public IReadOnlyDictionary<SmartsuitMCUSensorType, RichIMUSensor> sensorTypeToRichSensorMap { get; private set; }
        public RichIMUSensor GetRichSensor(SmartsuitMCUSensorType sensorType) => sensorTypeToRichSensorMap[sensorType];


        /// <summary>
        /// bodyPosition starts at the calibration hip position. DetermineNewBodyPosition overwrites
        /// it, and Teleport shifts it.
        /// </summary>
        public Vector3 bodyPosition { get; private set; } = Vector3.Zero;
        public Vector3 bodyVelocity { get; private set; } = Vector3.Zero;
        public Vector3 bodyAcceleration { get; private set; } = Vector3.Zero;

        public Vector3 TrackerError { get; private set; } = Vector3.Zero;
        public Vector3 TrackerErrorTarget { get; private set; } = Vector3.Zero; //used to leave the trackererror at 0 and change centerofgravity instead

        /// <summary>
        /// Set to bodyPosition plus the reset offset in Reset, and to bodyPosition plus
        /// _param.cogOffset whenever DetermineNewBodyPosition accepts a position. Teleport shifts
        /// it along with the body.
        /// </summary>
        private Vector3 centerOfGravity = Vector3.Zero;

        /// <summary>
        /// Set back to 1 on every Reset. It is only carried through StoreRuntimeState and
        /// RestoreRuntimeState.
        /// </summary>
        private float resetCooldownSeconds = 1f;
        /// <summary>
        /// ApplyKinematic captures the leg end positions here before posing the legs. Reset zeroes
        /// both values, and Teleport moves them with the body.
        /// </summary>
        public Vector3 leftFootPreIKPosition { get; private set; } = Vector3.Zero;
        public Vector3 rightFootPreIKPosition { get; private set; } = Vector3.Zero;

        /// <summary>
        /// A single instance for the model's lifetime. Reset clears it, and RestoreRuntimeState
        /// copies into it rather than replacing it, so any other holder of the reference keeps
        /// seeing current values.
        /// </summary>
        private readonly BodyModelParam _param = new BodyModelParam();
        private readonly IKbody _filteredActorKinematic;
        /// <summary>
        /// True only for bone values from 0 to 68. For example, -1 or 69 both count as no tracker
        /// attached.
        /// </summary>
        private bool IsTrackerAttached => _param.trackerAttachedToBone >= 0 && (int)_param.trackerAttachedToBone < 69;
        private readonly ILogger _logger;
        /// <summary>
        /// The list is in the order Enum.GetValues returns the types, with Unknown left out. The
        /// stackalloc offsets and the runtime-data lists rely on this same index order.
        /// </summary>
        public readonly List<RichIMUSensor> sensors;

        private float currentTime;
        /// <summary>
        /// The foot whose IMU sits least high above its ground-contact position. It is null after
        /// Reset until FindAndSetLowestSensor runs. WeightOfSensor and LinkDampSensors dereference
        /// it, so FindAndSetLowestSensor must run before they do.
        /// </summary>
        private RichIMUSensor lowestSensor;

        /// <summary>
        /// Ramps from 0 to 1 by deltaTime in LinkDampSensors while a tracker is attached, and
        /// scales the tracker's pull in ComputePositionAdjustmentsForDamping. With frames of 0.25 s
        /// it reaches full strength after four frames.
        /// </summary>
        private float _vpWeight;



        /// <summary>
        /// Constructor - takes NewtonComponent as argument!
        /// </summary>
        public old_SensorBodyModel(NewtonComponent newtonComponent, Vector3 offset)
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<old_SensorBodyModel>();

            newtonComponentReference.component = newtonComponent;
            // This must be set before the IKbody is built on the next statement, because
            // HumanoidComponent reads through this reference.
            humanoidComponentReference.component = newtonComponent.humanoidComponent;

            _filteredActorKinematic = new IKbody(HumanoidComponent);

            sensors = new List<RichIMUSensor>();
            // Every type except Unknown must have an entry in newtonComponent.imuTransformMap,
            // because each one is looked up there to supply the sensor's IMU transform.
            foreach (SmartsuitMCUSensorType type in Enum.GetValues(typeof(SmartsuitMCUSensorType)))
            {
                if (type == SmartsuitMCUSensorType.Unknown)
                {
                    continue;
                }

                RichIMUSensor sensor = new RichIMUSensor(
                    type,
                    SmartsuitProComponent.ConvertMCUSensorTypeToHumanBodyBone(type),
                    newtonComponent.imuTransformMap[type].component
                );
                sensors.Add(sensor);
            }
            // The type map must exist before any GetRichSensor lookup. Reset runs last so that
            // every sensor already has its calibration position and a Kalman filter.
            ConstructRichSensorCache();
            ConstructConnectionLinks();
            currentTime = 0f;
            Reset(offset);
        }

        public void Update(SmartsuitProComponent smartsuitProComponent, BodyModelParam inputParam)
        {
            throw new MethodAccessException();
        }

        #region Public modifiers

        /// <summary>
        /// Shifts every stored position by the same amount, so motion continues seamlessly after
        /// the jump. Velocities are left untouched. With resetTracker false, TrackerErrorTarget
        /// absorbs the opposite shift: teleporting by (1,0,0) lowers it by (1,0,0) while
        /// TrackerError stays as it was.
        /// </summary>
        public void Teleport(Vector3 amount, bool resetTracker = true)
        {
            if (resetTracker)
            {
                TrackerError = Vector3.Zero;
                TrackerErrorTarget = Vector3.Zero;
            }
            else
            {
                TrackerErrorTarget -= amount;
            }

            bodyPosition += amount;
            centerOfGravity += amount;

            leftFootPreIKPosition += amount;
            rightFootPreIKPosition += amount;

            foreach (RichIMUSensor sensor in sensors)
            {
                sensor.Teleport(amount);
            }
        }

        /// <summary>
        /// Places the body and every sensor at the calibration pose and clears all motion state.
        /// bodyPosition takes no offset, while each sensor position and centerOfGravity do include
        /// it.
        /// </summary>
        public void Reset(Vector3 offset)
        {
            bodyPosition = NewtonComponent.GetCalibrationPoseTransform(HumanBodyBone.Hips).position;

            foreach (RichIMUSensor sensor in sensors)
            {
                // Each sensor maps its local IMU offset through the calibration transform of its
                // own bone, then adds the offset.
                sensor.Reset(NewtonComponent.GetCalibrationPoseTransform(sensor.humanBodyBone), offset);

                // Feet start locked with a zero lock timer, so SensorsWeightSumUnaligned gives
                // them its full lock weight from the first frame.
                if (sensor.sensorType.IsFoot())
                {
                    sensor.isLocked = true;
                    sensor.TimeAfterLock = 0f;
                }
            }

            bodyVelocity = Vector3.Zero;
            bodyAcceleration = Vector3.Zero;

            currentTime = 0f;
            lowestSensor = null;

            _param.Reset();

            centerOfGravity = bodyPosition + offset;

            resetCooldownSeconds = 1f;

            _vpWeight = 0f;
            TrackerError = Vector3.Zero;

            leftFootPreIKPosition = Vector3.Zero;
            rightFootPreIKPosition = Vector3.Zero;
        }

        /// <summary>
        /// Pushes one correction value to the MCU component of every sensor. Sensors whose MCU
        /// component is missing are skipped.
        /// </summary>
        private void UpdateSensorsForwardDirection(SmartsuitProComponent smartsuitProComponent, float correctionValue)
        {
            foreach (RichIMUSensor sensor in sensors)
            {
                MCUSensorComponent MCUComponent = smartsuitProComponent.GetMCUComponentForSensorType(sensor.sensorType);
                if (MCUComponent != null)
                {
                    MCUComponent.SetForwardDirectionCorrection(correctionValue);
                }
            }
        }

        /// <summary>
        /// Moves the foot's ground-contact model so that the collider's lowest point rests on the
        /// plane Y = 0. The previous contact offset is stored in the sensor's own frame; rotating
        /// it by the current orientation and subtracting it from the contact recovers the anchor
        /// position. The contact is then rebuilt from the current offset to the lowest point and
        /// flattened. For example, if the lowest point is 0.05 below the IMU, the position ends at
        /// Y = 0.05. Velocity and acceleration are plain differences divided by deltaTime.
        /// </summary>
        private void UpdateMonkeyModel(RichIMUSensor richSensor, SmartsuitProComponent smartsuitProComponent, float deltaTime)
        {
            MCUSensorComponent MCUComponent = smartsuitProComponent.GetMCUComponentForSensorType(richSensor.sensorType);
            if (MCUComponent == null)
            {
                return;
            }

            // Requires a mesh collider registered for the sensor's bone in boneMeshColliders.
            Vector3 lowestPoint = NewtonComponent.boneMeshColliders[richSensor.humanBodyBone].component.LowestPoint();

            Vector3 worldSpaceSensorMovement = MCUComponent.entityWorldRotation.MultiplyWithVector(
                richSensor.monkeyModel.previousRelativeConctact
            );

            Vector3 newContact = richSensor.monkeyModel.contact;

            Vector3 currentMonkeyPosition = newContact - worldSpaceSensorMovement;

            Vector3 deltaFootLowest = lowestPoint - richSensor.ModelIMUPosition;

            newContact = currentMonkeyPosition + deltaFootLowest;
            newContact.Y = 0;

            // Re-derives the position from the flattened contact, so only the height changes while
            // X and Z stay where the rotation put them.
            currentMonkeyPosition = newContact - deltaFootLowest;

            Vector3 previousVelocity = richSensor.monkeyModel.velocity;

            richSensor.monkeyModel.velocity = (currentMonkeyPosition - richSensor.monkeyModel.position) / deltaTime;

            richSensor.monkeyModel.acceleration =
                (richSensor.monkeyModel.velocity - previousVelocity) / deltaTime;

            richSensor.monkeyModel.contact = newContact;
            richSensor.monkeyModel.position = currentMonkeyPosition;
            // The offset is stored back in the sensor's frame, so the next call's rotation by the
            // new orientation makes the contact point roll with the foot.
            richSensor.monkeyModel.previousRelativeConctact = Quaternion.Inverse(MCUComponent.entityWorldRotation)
                .MultiplyWithVector(deltaFootLowest);
        }
        #endregion
             
        /// <summary>
        /// For each foot, the ground-contact model is updated before that sensor's Update, because
        /// Update feeds monkeyModel.velocity into its Kalman prediction. The lowest foot is chosen
        /// only after every sensor has been updated.
        /// </summary>
        private void UpdateSensors(SmartsuitProComponent smartsuitProComponent, float deltaTime)
        {
            foreach (RichIMUSensor sensor in sensors)
            {
                if (sensor.sensorType.IsFoot())
                {
                    UpdateMonkeyModel(sensor, smartsuitProComponent, deltaTime);
                }

                sensor.Update(smartsuitProComponent, deltaTime);
            }
            FindAndSetLowestSensor();
        }

        /// <summary>
        /// Only feet are compared, using the IMU model height minus the ground-contact height. The
        /// comparison is strict, so on a tie the earlier foot in the list wins. If no foot
        /// qualifies, lowestSensor keeps its previous value.
        /// </summary>
        private void FindAndSetLowestSensor()
        {
            float minimumHeight = float.MaxValue;

            foreach (RichIMUSensor sensor in sensors)
            {
                if (sensor.sensorType.IsFoot())
                {
                    float distanceBelowGround = sensor.ModelIMUPosition.Y - sensor.monkeyModel.position.Y;
                    if (minimumHeight > distanceBelowGround)
                    {
                        lowestSensor = sensor;
                        minimumHeight = distanceBelowGround;
                    }
                }
            }
        }


        /// <summary>
        /// When useKeys is set, the lock flags come from _param. A locked foot has its timer zeroed
        /// on every call, while an unlocked foot's timer is left for UpdateModelData to advance.
        /// </summary>
        private void UpdateLocksFromProvider()
        {
            if (_param.useKeys)
            {
                RichIMUSensor leftFoot = GetRichSensor(SmartsuitMCUSensorType.LeftFoot);
                leftFoot.isLocked = _param.leftFoot;
                if (leftFoot.isLocked)
                {
                    leftFoot.TimeAfterLock = 0f;
                }

                RichIMUSensor rightFoot = GetRichSensor(SmartsuitMCUSensorType.RightFoot);
                rightFoot.isLocked = _param.rightFoot;
                if (rightFoot.isLocked)
                {
                    rightFoot.TimeAfterLock = 0f;
                }
            }
        }        

        private unsafe float InvSqrt(float x)
        {
            float xhalf = 0.5f * x;
            int i = *(int*)&x;
            i = 0x5f3759df - (i >> 1);
            x = *(float*)&i;
            x *= (1.5f - xhalf * x * x);
            return x;
        }

        /// <summary>
        /// Returns a candidate hip position: the current hips position plus a weighted average of
        /// how far the lower-body sensor estimates sit from their skeleton mounts. Horizontal and
        /// vertical parts have separate weight sums. Slow sensors count more. A horizontal speed of
        /// 0.1 gives 1/0.01 = 100, squared and scaled to 10; a speed of 0.05 gives 400, which
        /// becomes 160. A speed of zero yields infinity, which the cap turns into 1000.
        /// </summary>
        private Vector3 SensorsWeightSumUnaligned()
        {
            Vector3 offsetsSum = Vector3.Zero;
            if (_param.useMultiSensor)
            {
                float vSum = 0f;
                float hSum = 0f;
                float minimumHeight = float.MaxValue;
                float minimumHeightError = 0f;

                foreach (RichIMUSensor sensor in sensors)
                {
                    if (sensor.sensorType.IsLowerBody())
                    {
                        Vector3 sensorOffset = sensor.CalculateWorldModelDifference();
                        Vector3 vel = sensor.worldIMUVelocity;

                        float w1 = 1f / (vel.X * vel.X + vel.Z * vel.Z);
                        float w2 = 1.0f / (vel.Y * vel.Y);

                        w1 = Mathf.Min(1000f, w1 * w1 * 0.001f);
                        w2 = Mathf.Min(1000f, w2 * w2 * 0.001f);

                        offsetsSum.X += sensorOffset.X * w1;
                        offsetsSum.Z += sensorOffset.Z * w1;
                        vSum += w1;

                        offsetsSum.Y += sensorOffset.Y * w2;
                        hSum += w2;

                        // A locked sensor adds a fixed 1000 to both axes, on top of its speed
                        // weight.
                        if (sensor.isLocked)
                        {
                            offsetsSum.X += sensorOffset.X * 1000f;
                            offsetsSum.Z += sensorOffset.Z * 1000f;
                            vSum += 1000f;

                            offsetsSum.Y += sensorOffset.Y * 1000f;
                            hSum += 1000f;

                            if (sensor.sensorType.IsFoot())
                            {
                                float distanceBelowGround = sensor.ModelIMUPosition.Y - sensor.monkeyModel.position.Y;
                                if (distanceBelowGround < minimumHeight)
                                {
                                    minimumHeight = distanceBelowGround;
                                    minimumHeightError = sensorOffset.Y;
                                }
                            } 
                        }
                        else
                        {
                            if (sensor.sensorType.IsFoot())
                            {
                                // A foot that has just unlocked fades out instead of dropping at
                                // once. Its horizontal weight is 1000·(1−10t), gone after 0.1 s,
                                // and its vertical weight is 1000·(1−4t), gone after 0.25 s. At t
                                // = 0.05 these are 500 and 800.
                                if (sensor.TimeAfterLock < 0.25f)
                                {
                                    float weight1 = Mathf.Clamp01(1f - sensor.TimeAfterLock * 10f) * 1000f;
                                    offsetsSum.X += sensorOffset.X * weight1;
                                    offsetsSum.Z += sensorOffset.Z * weight1;
                                    vSum += weight1;

                                    float weight2 = Mathf.Clamp01(1f - sensor.TimeAfterLock * 4f) * 1000f;
                                    offsetsSum.Y += sensorOffset.Y * weight2;
                                    hSum += weight2;
                                }
                            }
                        }
                    }
                }

                // Only reached when at least one locked foot was seen. The vertical error of the
                // locked foot nearest the ground gets an extra 1000 of weight, so the body height
                // follows that foot.
                if (minimumHeight < float.MaxValue)
                {
                    hSum += 1000f;
                    offsetsSum.Y += minimumHeightError * 1000f;
                }

                TrackerWeight(ref offsetsSum, ref vSum, ref hSum);

                offsetsSum.X /= vSum;
                offsetsSum.Z /= vSum;

                offsetsSum.Y /= hSum;
            }
            else
            {
                // Without multi-sensor mode, the offset is simply the mean of the two feet's
                // world-minus-model differences.
                RichIMUSensor feetLeft = GetRichSensor(SmartsuitMCUSensorType.LeftFoot);
                offsetsSum = feetLeft.worldIMUPosition - feetLeft.ModelIMUPosition;

                RichIMUSensor feetRight = GetRichSensor(SmartsuitMCUSensorType.RightFoot);
                offsetsSum += feetRight.worldIMUPosition - feetRight.ModelIMUPosition;

                offsetsSum /= 2f;
            }

            return offsetsSum + hipTransform.position;
        }

        /// <summary>
        /// Adds the tracker bone's offset from the skeleton's bone into the running sums. It does
        /// nothing without an attached tracker or when confidence is under 0.5. The weights are
        /// scaled by _param.deltaTime, not by the frame argument. With confidence 1 and a deltaTime
        /// of 0.01, the horizontal weight is 0.2, which is small beside a locked foot's 1000 or
        /// more, so the tracker only nudges the result.
        /// </summary>
        public void TrackerWeight(ref Vector3 offset, ref float xzWeights, ref float yWeight)
        {
            if (!IsTrackerAttached || _param.TrackerConfidence < 0.5f)
            {
                return;
            }

            Vector3 localPosition = HumanoidComponent.GetBoneEntity(
                _param.trackerAttachedToBone
            ).transform.position;

            Vector3 trackerOffset = _param.trackerBonePosition - localPosition;

            float horizontalWeight = 20f * _param.TrackerConfidence * _param.deltaTime;
            float verticalWeight = 10f * _param.TrackerLevelConfidence * _param.deltaTime;

            offset.X += trackerOffset.X * horizontalWeight;
            offset.Z += trackerOffset.Z * horizontalWeight;

            offset.Y += trackerOffset.Y * verticalWeight;

            xzWeights += horizontalWeight;
            yWeight += verticalWeight;
        }

        /// <summary>
        /// Accepts the summed hip position. Only if ValidateBodyPosition passes does it move the
        /// skeleton's hips and recompute the centre of gravity from _param.cogOffset. An invalid
        /// result leaves the hips transform where it was.
        /// </summary>
        private void DetermineNewBodyPosition(Vector3 hipSum, float deltaTime, bool trustSensors = true)
        {
            Vector3 oldVelocity = bodyVelocity;

            bodyPosition = hipSum;

            bodyAcceleration = (bodyVelocity - oldVelocity) / (float)Math.Sqrt(deltaTime);

            if (!ValidateBodyPosition())
            {
                return;
            }

            hipTransform.position = bodyPosition;
            centerOfGravity = bodyPosition + _param.cogOffset;
        }

        #region Snapping

        /// <summary>
        /// Each sensor reads back its mount position after the skeleton has moved, and feeds that
        /// position to its Kalman filter as a measurement.
        /// </summary>
        private void AdaptSensorsToModelPosition()
        {
            foreach (RichIMUSensor sensor in sensors)
            {
                sensor.UpdateModelData();
            }
        }

        /// <summary>
        /// Clears motion but keeps all positions. Each sensor also drops its Kalman filter, and its
        /// next Update recreates the filter at the current worldIMUPosition.
        /// </summary>
        private void Stop()
        {
            bodyAcceleration = Vector3.Zero;
            bodyVelocity = Vector3.Zero;

            foreach (RichIMUSensor sensor in sensors)
            {
                sensor.Stop();
            }
        }

        /// <summary>
        /// For locked feet, takes over the ground-contact velocity and moves the IMU height toward
        /// the contact height. A t of 1 jumps there directly. goalHeight is the height above the
        /// contact. With snapSpacing 0.2, a height of 0.27 becomes 0.27/0.2 = 1.35, rounds to 1,
        /// and snaps to 0.2.
        /// </summary>
        private void SnapFeet(float t = 1f)
        {
            for (int i = 0, length = sensors.Count; i < length; i++)
            {
                RichIMUSensor sensor = sensors[i];
                if (sensor.isLocked && sensor.sensorType.IsFoot())
                {
                    sensor.worldIMUVelocity = sensor.monkeyModel.velocity;

                    float goalHeight = sensor.worldIMUPosition.Y - sensor.monkeyModel.position.Y;

                    // Force ground snapping if spacing is set
                    if (_param.snapSpacing > 0)
                    {
                        goalHeight = Mathf.RoundToInt(goalHeight / _param.snapSpacing) * _param.snapSpacing;
                    }

                    sensor.worldIMUPosition.Y = Mathf.Lerp(sensor.worldIMUPosition.Y, goalHeight + sensor.monkeyModel.position.Y, t);
                }
            }
        }

        /// <summary>
        /// Pulls each sensor toward what its neighbours and the tracker imply. Locked feet are
        /// pinned to the ground, but only while the lowest sensor is a foot. Other feet are
        /// corrected only vertically, and every other sensor is corrected fully. Pairwise distance
        /// limits follow at the end. lowestSensor must already be set.
        /// </summary>
        [Obsolete]
        private void LinkDampSensors(float deltaTime)
        {
            _vpWeight = Mathf.Clamp01(_vpWeight + deltaTime);
            {
                if (!IsTrackerAttached)
                {
                    _vpWeight = 0f;
                }
            }

            // One adjustment per sensor, at the same index as in sensors, filled before any sensor
            // is moved so that every adjustment sees the same starting positions.
            Span<Vector3> offsets = stackalloc Vector3[sensors.Count];

            ComputePositionAdjustmentsForDamping(offsets);

            for (int i = 0, length = sensors.Count; i < length; i++)
            {
                RichIMUSensor sensor = sensors[i];

                if (sensor.sensorType.IsFoot())
                {
                    if (sensor.isLocked && lowestSensor.sensorType.IsFoot())
                    {
                        sensor.worldIMUVelocity = sensor.monkeyModel.velocity;

                        float goalHeight = sensor.worldIMUPosition.Y - sensor.monkeyModel.position.Y;

                        // Force ground snapping if spacing is set
                        if (_param.snapSpacing > 0)
                        {
                            goalHeight = Mathf.RoundToInt(goalHeight / _param.snapSpacing) * _param.snapSpacing;
                        }

                        if (_param.snapLocking)
                        {
                            sensor.worldIMUPosition.Y = goalHeight + sensor.monkeyModel.position.Y;
                        }
                        else
                        {
                            // With a deltaTime of 0.01, the foot covers 10% of the remaining
                            // height gap each frame.
                            sensor.worldIMUPosition.Y = Mathf.Lerp(sensor.worldIMUPosition.Y, goalHeight + sensor.monkeyModel.position.Y, 10f * deltaTime);
                        }
                    }
                    else
                    {
                        // This is used because foot height is currently unstable when they lose contanct with the ground.

                        sensor.worldIMUVelocity.Y = Mathf.Lerp(sensor.worldIMUVelocity.Y, sensor.modelVelocity.Y, deltaTime);

                        // Only the vertical part of the adjustment is applied to feet, so their
                        // horizontal position stays with the integrated estimate.
                        sensor.worldIMUPosition.Y -= offsets[i].Y;
                    }
                }
                else
                {
                    // With a deltaTime of 0.01, the velocity moves 10% of the way toward the model
                    // velocity each frame.
                    sensor.worldIMUVelocity = Vector3.Lerp(sensor.worldIMUVelocity, sensor.modelVelocity, deltaTime * 10f);

                    // This forces the IMU's computed positions towards (not exactly to) the model. The model acts like a magnet.
                    // The reason the model is allowed to diverge from the sensors is because it allows a natural form of lock.

                    sensor.worldIMUPosition -= offsets[i];
                }
            }

            // The feet are kept near their model spacing, with a 0.01 dead zone. In the chest
            // pairs, the chest is sensorA and the foot is sensorB with slaveB set, so only the
            // foot is moved, by just 10% of the correction while it is locked.
            ConstrainMotionOf(GetRichSensor(SmartsuitMCUSensorType.LeftFoot), GetRichSensor(SmartsuitMCUSensorType.RightFoot), deltaTime, 0.14f, 0.01f);
            ConstrainMotionOf(GetRichSensor(SmartsuitMCUSensorType.RightChest), GetRichSensor(SmartsuitMCUSensorType.RightFoot), deltaTime, 0.1f, 0.01f, false, true);
            ConstrainMotionOf(GetRichSensor(SmartsuitMCUSensorType.LeftChest), GetRichSensor(SmartsuitMCUSensorType.LeftFoot), deltaTime, 0.1f, 0.01f, false, true);
        }

        #endregion

        #region Kinematic

        /// <summary>
        /// Poses the legs to the given targets directly. Unlike ApplyKinematic, it leaves the
        /// stored pre-IK foot positions unchanged.
        /// </summary>
        public void ApplyKinematicNow(Vector3 leftFootTarget, Vector3 rightFootTarget)
        {
            ApplyKinematics(leftFootTarget, rightFootTarget);
        }

        /// <summary>
        /// The IK points come in the parent transform's space and are converted to world space
        /// first. Each knee target J lies on the straight line from the upper-leg joint toward the
        /// IK point, at the distance TargetDistance returns for the bend angle. If the IK point
        /// coincides with the upper-leg joint, the normalised direction has zero length and the
        /// target is undefined. K is TwistTarget's result added to the upper-leg position.
        /// </summary>
        public void ApplyKneeDirectionNow(TransformComponent parentSpaceTransform, Vector3 leftIKPosition, Vector3 rightIKPosition, float leftDirectionAngle, float rightDirectionAngle, float leftBendAngle, float rightBendAngle)
        {
            Vector3 leftIKWorldPosition = parentSpaceTransform.TransformPoint(leftIKPosition);
            Vector3 rightIKWorldPosition = parentSpaceTransform.TransformPoint(rightIKPosition);

            Vector3 leftUpperLegPosition = _filteredActorKinematic.LeftLeg.upper.position;
            Vector3 rightUpperLegPosition = _filteredActorKinematic.RightLeg.upper.position;

            Vector3 targetK1 = leftUpperLegPosition + KinematicStatic.TwistTarget(_filteredActorKinematic.LeftLeg, leftIKWorldPosition, leftDirectionAngle);
            Vector3 targetK2 = rightUpperLegPosition + KinematicStatic.TwistTarget(_filteredActorKinematic.RightLeg, rightIKWorldPosition, rightDirectionAngle);

            float leftKneeTargetDistance = KinematicStatic.TargetDistance(_filteredActorKinematic.LeftLeg, leftBendAngle);
            Vector3 targetJ1 = leftUpperLegPosition + Vector3.Normalize(leftIKWorldPosition - leftUpperLegPosition) * leftKneeTargetDistance;

            float rightKneeTargetDistance = KinematicStatic.TargetDistance(_filteredActorKinematic.RightLeg, rightBendAngle);
            Vector3 targetJ2 = rightUpperLegPosition + Vector3.Normalize(rightIKWorldPosition - rightUpperLegPosition) * rightKneeTargetDistance;

            KinematicStatic.RePose(_filteredActorKinematic.LeftLeg, targetJ1, targetK1, calculateKneePosition: false, debug: true);
            KinematicStatic.RePose(_filteredActorKinematic.RightLeg, targetJ2, targetK2, calculateKneePosition: false, debug: true);
        }

        /// <summary>
        /// The foot end positions are recorded before posing, so callers can compare the leg pose
        /// before and after IK.
        /// </summary>
        private void ApplyKinematic()
        {
            //Store previous kinematic positions (they may be altered by external KEYPOINT forcing.)
            leftFootPreIKPosition = _filteredActorKinematic.LeftLeg.end.position;
            rightFootPreIKPosition = _filteredActorKinematic.RightLeg.end.position;

            //Retrieve the targets for foot kinematics.
            Vector3 leftFootTarget = GetFootIKTarget(SmartsuitMCUSensorType.LeftFoot);
            Vector3 rightFootTarget = GetFootIKTarget(SmartsuitMCUSensorType.RightFoot);

            //Apply FABRIK Kinematics for both legs.
            ApplyKinematics(leftFootTarget, rightFootTarget);
        }

        private void ApplyKinematics(Vector3 leftFootTarget, Vector3 rightFootTarget)
        {
            KinematicStatic.Pose(_filteredActorKinematic.LeftLeg, leftFootTarget);

            //Apply FABRIK Kinematics for right leg.
            KinematicStatic.Pose(_filteredActorKinematic.RightLeg, rightFootTarget);
        }

        public void GetLegTwistAngles(out float leftTwist, out float rightTwist)
        {
            leftTwist = KinematicStatic.TwistAngle(_filteredActorKinematic.LeftLeg);
            rightTwist = KinematicStatic.TwistAngle(_filteredActorKinematic.RightLeg);
        }

        /// <summary>
        /// Moves the foot bone by the same amount the sensor estimate has moved away from its
        /// mount. For example, with the mount at (0,0.1,0), the foot bone at (0,0.08,0.02) and the
        /// sensor estimate at (1,0.1,0), the target is (1,0.08,0.02).
        /// </summary>
        public Vector3 GetFootIKTarget(SmartsuitMCUSensorType sensorType)
        {
            RichIMUSensor footSensor = GetRichSensor(sensorType);

            TransformComponent footTransform = HumanoidComponent.GetBoneEntity(footSensor.humanBodyBone).transform;

            return footSensor.worldIMUPosition + (footTransform.position - footSensor.ModelIMUPosition);
        }

        #endregion

        /// <summary>
        /// For each sensor, fills positionAdjustments at the same index with a weighted average of
        /// how much its own world-minus-model offset exceeds each connected sensor's offset. A
        /// tracker term is added when the sensor's bone carries the tracker. Subtracting the result
        /// makes the offsets of neighbouring sensors agree. Neighbours whose bone has no transform
        /// are skipped.
        /// </summary>
        [Obsolete]
        private void ComputePositionAdjustmentsForDamping(Span<Vector3> positionAdjustments)
        {
            for (int i = 0, length = sensors.Count; i < length; i++)
            {
                RichIMUSensor sensor = sensors[i];
    
                Vector3 totalPositionAdjustment = Vector3.Zero;
                float totalAdjustmentWeight = 0f;

                TransformComponent k1Transform = HumanoidComponent.GetBoneEntity(sensor.humanBodyBone).transform;

                Vector3 k1ModelPosition = sensor.ModelIMUPosition;
                Vector3 k1WorldPosition = sensor.worldIMUPosition;
                Vector3 k1WorldKinematicOffset = k1WorldPosition - k1ModelPosition;

                for (int j = 0; j < sensor.connectedSensors.Length; j++)
                {
                    RichIMUSensor k2RichSensor = GetRichSensor(sensor.connectedSensors[j]);

                    if (HumanoidComponent.GetBoneEntity(k2RichSensor.humanBodyBone)?.transform == null)
                    {
                        continue;
                    }

                    Vector3 k2ModelPosition = k2RichSensor.ModelIMUPosition;
                    Vector3 k2WorldPosition = k2RichSensor.worldIMUPosition;
                    // For example, if the sensor's own offset is (0.1,0,0) and its only
                    // neighbour's is (0.02,0,0), the entry is (0.08,0,0). Subtracting that moves
                    // the sensor until its offset matches the neighbour's.
                    Vector3 k2WorldKinematicOffset = k1WorldKinematicOffset - (k2WorldPosition - k2ModelPosition);
                    float weight = WeightOfSensor(sensor.sensorType, k2RichSensor.sensorType);
                    
                    if (IsTrackerAttached)
                    {
                        // This computes w + (0.5 − w)/3, so a weight of 1 becomes about 0.83, 0
                        // becomes about 0.17, and 0.5 stays 0.5.
                        weight = Mathf.LerpUnclamped(weight, 0.5f, 1f / 3f); // adds 50% weight only when tracking.
                    }

                    totalPositionAdjustment += k2WorldKinematicOffset * weight;
                    totalAdjustmentWeight += weight;
                }

                // Damp by Tracker Position

                bool sensorIsBoundToTracker = _param.trackerAttachedToBone == sensor.humanBodyBone;
                if (sensorIsBoundToTracker)
                {
                    // The tracker implies a world position for this sensor: the tracker bone
                    // position plus the sensor mount's offset from its bone. k2 is how far the
                    // sensor estimate sits from that position.
                    Vector3 offset = sensor.ModelIMUPosition;
                    Vector3 localPosition = HumanoidComponent.GetBoneEntity(sensor.humanBodyBone).transform.position;
                    Vector3 sensorLocalOffset = offset - localPosition;
                    Vector3 offsetInTrackerWorld = _param.trackerBonePosition + sensorLocalOffset;
                    Vector3 k2 = sensor.worldIMUPosition - offsetInTrackerWorld;
                    // With snapping effectively off, the tracker gives no vertical pull. Otherwise
                    // the vertical pull is scaled by how confident the tracker is about height.
                    if (_param.snapSpacing >= DISABLED_SNAPSPACING_STEP_HEIGHT)
                    {
                        k2.Y = 0f;
                    }
                    else
                    {
                        k2.Y *= _param.TrackerLevelConfidence;
                    }

                    // With _vpWeight at 0.5 and confidence 1, the tracker's weight is 1.5, against
                    // a connection weight of at most 1.
                    float weight = _vpWeight * 3f * _param.TrackerConfidence;

                    totalPositionAdjustment += k2 * weight;
                    totalAdjustmentWeight += weight;
                }

                // A sensor with no usable neighbours and no tracker gets a zero adjustment instead
                // of a 0/0 division.
                if (totalAdjustmentWeight > 0)
                {
                    positionAdjustments[i] = totalPositionAdjustment / totalAdjustmentWeight;
                }
                else
                {
                    positionAdjustments[i] = Vector3.Zero;
                }
            }
        }

        /// <summary>
        /// Returns how strongly a connected sensor's offset counts: 0, 0.5 or 1. On the same branch
        /// with both links positive, a lower-body sensor takes weight 1 from neighbours whose link
        /// is not smaller than its own, and an upper-body sensor from neighbours whose link is not
        /// larger. Torso pairs score 0.5 when their links match and both sit on the same body half.
        /// Otherwise a torso pair scores 0.5 while the lowest sensor is not a foot, and else 1 for
        /// an upper-body sensor and 0 for the rest.
        /// </summary>
        [Obsolete]
        private float WeightOfSensor(SmartsuitMCUSensorType sensorType, SmartsuitMCUSensorType connectedSensorType)
        {
            int link1 = sensorType.GetLink();
            int link2 = connectedSensorType.GetLink();
            bool isLowestSensorFoot = !lowestSensor.sensorType.IsFoot();

            bool isDownwardConnection = sensorType.GetBranch() == connectedSensorType.GetBranch() && link1 > 0 && link2 > 0;

            if (isDownwardConnection)
            {
                if (sensorType.IsLowerBody())
                {
                    return link1 <= link2 ? 1f : 0f;
                }
                return link1 >= link2 ? 1f : 0f;
            }

            bool isHorizontalConnection = sensorType.IsTorso() && connectedSensorType.IsTorso();
            if (isHorizontalConnection)
            {
                bool isSameSide = sensorType.IsLowerBody() == connectedSensorType.IsLowerBody();

                if (link1 == link2 && isSameSide)
                {
                    return 0.5f;
                }
                if (isLowestSensorFoot)
                {
                    return 0.5f;
                }
                return sensorType.IsUpperBody() ? 1f : 0f;
            }

            // The head always takes full weight from its connections. Every other case falls
            // through to 0.5.
            if (sensorType.IsHead())
            {
                return 1f;
            }
            return 0.5f;
        }

        /// <summary>
        /// Compares the model vector A−B with the estimated vector A−B and corrects the mismatch.
        /// Below the minimum nothing happens. Otherwise the minimum is taken off the mismatch.
        /// Under the maximum, the remainder is applied scaled by deltaTime. At or above the
        /// maximum, it is clamped to the excess. For example, with a maximum of 0.14, a minimum of
        /// 0.01 and a mismatch of 0.2, the remainder is 0.19, clamped to 0.06.
        /// </summary>
        [Obsolete]
        private void ConstrainMotionOf(RichIMUSensor sensorA, RichIMUSensor sensorB, float deltaTime, float maximum = 0.15f, float minimum = 0.0f, bool IgnoreLocks = false, bool slaveB = false)
        {
            Vector3 modelDifference = sensorA.modelPosition - sensorB.modelPosition;
            Vector3 imuDifference = sensorA.worldIMUPosition - sensorB.worldIMUPosition;
            Vector3 imuDistance = modelDifference - imuDifference;

            float distance = imuDistance.Magnitude();
            if (distance <= minimum)
            {
                return;
            }

            if (minimum > 0)
            {
                imuDistance -= Vector3.Normalize(imuDistance) * minimum;
            }

            if (distance < maximum)
            {
                imuDistance *= deltaTime;
            }
            else
            {
                imuDistance = imuDistance.ClampMagnitude(distance - maximum);
            }

            if (slaveB)
            {
                if (sensorB.isLocked)
                {
                    imuDistance *= 0.1f;
                }

                sensorB.worldIMUPosition -= imuDistance;
                return;
            }

            // When the lock states are equal, each sensor moves half, so together they close the
            // full correction. When they differ, only the unlocked sensor moves, by the full
            // amount. IgnoreLocks moves both sensors regardless.
            if (sensorA.isLocked == sensorB.isLocked)
            {
                imuDistance *= 0.5f;
            }

            if (IgnoreLocks || !sensorA.isLocked || sensorB.isLocked)
            {
                sensorA.worldIMUPosition += imuDistance;
            }

            if (IgnoreLocks || sensorA.isLocked || !sensorB.isLocked)
            {
                sensorB.worldIMUPosition -= imuDistance;
            }
        }

        /// <summary>
        /// On a failed check the warning is logged, the body is placed one unit up at
        /// Vector3.UnitY, all motion is zeroed, and false is returned so the caller does not write
        /// the hips.
        /// </summary>
        private bool ValidateBodyPosition()
        {
            if (bodyPosition.IsVectorValid())
            {
                return true;
            }
            _logger.Warning("BodyPosition is not valid. Stopping current motion.");
            bodyPosition = Vector3.UnitY;
            bodyVelocity = Vector3.Zero;
            bodyAcceleration = Vector3.Zero;
            return false;
        }

        #region Construction

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each sensor type must appear only once in
        /// sensors.
        /// </summary>
        private void ConstructRichSensorCache()
        {
            Dictionary<SmartsuitMCUSensorType, RichIMUSensor> richSensorMap = new Dictionary<SmartsuitMCUSensorType, RichIMUSensor>();
            foreach (RichIMUSensor sensor in sensors)
            {
                richSensorMap.Add(sensor.sensorType, sensor);
            }
            sensorTypeToRichSensorMap = richSensorMap;
        }

        /// <summary>
        /// The head links to both shoulders, the four torso sensors use a fixed table, and every
        /// other sensor links to its neighbours by byte index.
        /// </summary>
        private void ConstructConnectionLinks()
        {
            foreach (RichIMUSensor sensor in sensors)
            {
                SmartsuitMCUSensorType sensorType = sensor.sensorType;
                if (sensorType == SmartsuitMCUSensorType.Unknown)
                {
                    continue;
                }

                if (sensorType.IsHead())
                {
                    sensor.connectedSensors = GetConnectionLinksForHead(sensorType);
                }
                else if (sensorType.IsTorso())
                {
                    sensor.connectedSensors = GetConnectionLinksForTorso(sensorType);
                }
                else
                {
                    sensor.connectedSensors = GetConnectionLinksForLimb(sensorType);
                }
            }
        }

        private SmartsuitMCUSensorType[] GetConnectionLinksForHead(SmartsuitMCUSensorType sensorType)
        {
            return new[] { SmartsuitMCUSensorType.LeftShoulder, SmartsuitMCUSensorType.RightShoulder };
        }

        private SmartsuitMCUSensorType[] GetConnectionLinksForTorso(SmartsuitMCUSensorType sensorType)
        {
            switch (sensorType)
            {
                case SmartsuitMCUSensorType.RightChest:
                    return new[] { SmartsuitMCUSensorType.LeftChest, SmartsuitMCUSensorType.RightShoulder, SmartsuitMCUSensorType.RightHip };
                case SmartsuitMCUSensorType.RightHip:
                    return new[] { SmartsuitMCUSensorType.LeftHip, SmartsuitMCUSensorType.RightChest, SmartsuitMCUSensorType.RightUpperLeg };
                case SmartsuitMCUSensorType.LeftHip:
                    return new[] { SmartsuitMCUSensorType.LeftUpperLeg, SmartsuitMCUSensorType.LeftChest, SmartsuitMCUSensorType.RightHip };
                case SmartsuitMCUSensorType.LeftChest:
                    return new[] { SmartsuitMCUSensorType.LeftHip, SmartsuitMCUSensorType.LeftShoulder, SmartsuitMCUSensorType.RightChest };
                default:
                    // Any torso type not listed in this table stops construction with an
                    // exception.
                    throw new Exception($"Unexpected torso sensor type '{sensorType}'");
            }
        }

        /// <summary>
        /// A limb sensor's neighbours are the types one byte index below and one above. The one
        /// below must exist. When the one above is Unknown, the sensor ends its chain and links
        /// only to the one below.
        /// </summary>
        private SmartsuitMCUSensorType[] GetConnectionLinksForLimb(SmartsuitMCUSensorType sensorType)
        {
            byte sensorIndex = SmartsuitMCUSensorTypeHelper.ConvertToByte(sensorType);
            SmartsuitMCUSensorType parentType = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType((byte)(sensorIndex - 1));
            SmartsuitMCUSensorType childType = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType((byte)(sensorIndex + 1));

            if (parentType == SmartsuitMCUSensorType.Unknown)
            {
                throw new Exception($"parentType is unexpectedly Unknown for sensorType '{sensorType}'");
            }

            if (childType != SmartsuitMCUSensorType.Unknown)
            {
                return new[] { parentType, childType };
            }
            return new[] { parentType };
        }

        #endregion

        #region Runtime

        /// <summary>
        /// The lowest sensor is stored as its list index, which is -1 when none is set. Only the
        /// listed BodyModelParam fields go into a fresh instance, so later changes to _param leave
        /// the snapshot unchanged. The hips pose is saved in local space.
        /// </summary>
        public SensorBodyModelRuntimeData StoreRuntimeState(TimeLong actionLocalTime)
        {
            SensorBodyModelRuntimeData runtimeData = new SensorBodyModelRuntimeData
            {
                bodyPosition = bodyPosition,
                bodyVelocity = bodyVelocity,
                bodyAcceleration = bodyAcceleration,
                currentTime = currentTime,
                localTime = actionLocalTime.GetSeconds(),
                param = _param == null ? new BodyModelParam() : new BodyModelParam
                {
                    leftFoot = _param.leftFoot,
                    rightFoot = _param.rightFoot,
                    useKeys = _param.useKeys,
                    snapLocking = _param.snapLocking,
                    snapSpacing = _param.snapSpacing,
                    trackerBonePosition = _param.trackerBonePosition,
                    trackerBoneRotation = _param.trackerBoneRotation,
                    trackerAttachedToBone = _param.trackerAttachedToBone,
                    cogOffset = _param.cogOffset
                },

                lowestSensor = sensors.FindIndex(e => e == lowestSensor),
                centerOfGravity = centerOfGravity,
                resetCooldownSeconds = resetCooldownSeconds,
                vpWeight = _vpWeight,
                trackerError = TrackerError,
                leftFootPreIKPosition = leftFootPreIKPosition,
                rightFootPreIKPosition = rightFootPreIKPosition,
                hipsPosition = hipTransform.localPosition,
                hipsRotation = hipTransform.localRotation,
            };

            // Both lists are appended in sensors order, because RestoreRuntimeState pairs them
            // with sensors by index. Each ground-contact model is cloned rather than shared.
            foreach (RichIMUSensor sensor in sensors)
            {
                runtimeData.sensorsData.Add(new RichIMUSensorRuntimeData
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
                runtimeData.monkeyDatas.Add(sensor.monkeyModel.Clone());
            }

            return runtimeData;
        }

        /// <summary>
        /// A null snapshot, or one whose sensor count differs from this model's, is ignored
        /// entirely and leaves the current state untouched.
        /// </summary>
        public void RestoreRuntimeState(SensorBodyModelRuntimeData runtimeData)
        {
            if (runtimeData == null
                || runtimeData.sensorsData.Count != sensors.Count
            )
            {
                return;
            }

            bodyPosition = runtimeData.bodyPosition;
            for (int i = 0; i < sensors.Count; i++)
            {
                // Each sensor rebuilds its Kalman filter and copies the ground-contact fields into
                // its existing model.
                sensors[i].RetrieveModelData(runtimeData.sensorsData[i], runtimeData.monkeyDatas[i]);
            }

            bodyVelocity = runtimeData.bodyVelocity;
            bodyAcceleration = runtimeData.bodyAcceleration;

            currentTime = runtimeData.currentTime;
            // The -1 written by StoreRuntimeState for a missing lowest sensor maps back to null
            // here.
            lowestSensor = runtimeData.lowestSensor >= 0
                ? sensors[runtimeData.lowestSensor]
                : null;
            _param.CopyFrom(runtimeData.param);


            centerOfGravity = runtimeData.centerOfGravity;
            resetCooldownSeconds = runtimeData.resetCooldownSeconds;

            _vpWeight = runtimeData.vpWeight;
            TrackerError = runtimeData.trackerError;
            leftFootPreIKPosition = runtimeData.leftFootPreIKPosition;
            rightFootPreIKPosition = runtimeData.rightFootPreIKPosition;

            hipTransform.SetLocalPosition(runtimeData.hipsPosition);
            hipTransform.SetLocalRotation(runtimeData.hipsRotation);
        }

        #endregion

        /// <summary>
        /// Holds one sensor's two views of position: the model side is the IMU mount on the
        /// skeleton, and the world side is the estimate built from hardware readings. It also keeps
        /// the lock state, the ground-contact model and a Kalman filter.
        /// </summary>
        public class RichIMUSensor
        {
            public readonly SmartsuitMCUSensorType sensorType;
            public readonly HumanBodyBone humanBodyBone;
            public PositionRotationOffsetComponent imuTransform => _imuTransformReference.component;

            private readonly ComponentReference<PositionRotationOffsetComponent> _imuTransformReference =
                new ComponentReference<PositionRotationOffsetComponent>();

            /// <summary>
            /// Read live from the transform on every access. modelPosition is the copy cached by
            /// UpdateModelData, so the two differ once the skeleton moves between calls.
            /// </summary>
            public Vector3 ModelIMUPosition => imuTransform.GetWorldPosition();

            public Vector3 modelPosition { get; private set; } = Vector3.Zero;
            public Vector3 modelVelocity { get; private set; } = Vector3.Zero;
            /// <summary>
            /// This starts at, and Stop resets it to, Vector3Extensions.Down rather than zero.
            /// </summary>
            public Vector3 modelAcceleration { get; private set; } = Vector3Extensions.Down;

            public MonkeyData monkeyModel { get; set; }
            public bool isLocked { get; set; }

            /// <summary>
            /// Seconds since the foot was unlocked. UpdateModelData advances it only for unlocked
            /// feet, and locking sets it back to 0.
            /// </summary>
            public float TimeAfterLock { get; set; }

            /// <summary>
            /// Filled once by ConstructConnectionLinks, and every entry must have a sensor, because
            /// ComputePositionAdjustmentsForDamping looks each one up with GetRichSensor.
            /// </summary>
            public SmartsuitMCUSensorType[] connectedSensors { get; set; }

            /// <summary>
            /// These are fields, not properties, so callers can assign single components such as
            /// worldIMUPosition.Y in place.
            /// </summary>
            public Vector3 worldIMUPosition = Vector3.Zero;
            public Vector3 worldIMUVelocity = Vector3.Zero;
            public Vector3 worldIMUAcceleration { get; private set; } = Vector3.Zero;

            public Quaternion previousIMUWorldRotation = Quaternion.Identity;
            public Quaternion worldIMURotationVelocity { get; private set; } = Quaternion.Identity;
            public Quaternion worldIMURotationAcceleration { get; private set; } = Quaternion.Identity;

            /// <summary>
            /// Set to null by Stop and recreated lazily in Update. RetrieveModelData also recreates
            /// it.
            /// </summary>
            private KalmanFilter3D _kalmanFilter;
            private float _deltaTime;

            public RichIMUSensor(
                SmartsuitMCUSensorType sensorType,
                HumanBodyBone humanBodyBone,
                PositionRotationOffsetComponent imuTransform
            )
            {
                this.sensorType = sensorType;
                this.humanBodyBone = humanBodyBone;
                _imuTransformReference.component = imuTransform;
                monkeyModel = new MonkeyData();
            }

            /// <summary>
            /// Clears all motion and rotation history and starts a fresh ground-contact model, but
            /// keeps worldIMUPosition and modelPosition.
            /// </summary>
            public void Stop()
            {
                modelVelocity = Vector3.Zero;
                modelAcceleration = Vector3Extensions.Down;

                worldIMUVelocity = Vector3.Zero;
                worldIMUAcceleration = Vector3.Zero;

                worldIMURotationVelocity = Quaternion.Identity;
                worldIMURotationAcceleration = Quaternion.Identity;

                previousIMUWorldRotation = Quaternion.Identity;

                monkeyModel = new MonkeyData();

                _kalmanFilter = null;
            }

            /// <summary>
            /// The filter's stored position is shifted too, so its next prediction continues from
            /// the new location.
            /// </summary>
            public void Teleport(Vector3 amount)
            {
                worldIMUPosition += amount;
                modelPosition += amount;
                _kalmanFilter?.SetPosition(_kalmanFilter.GetPosition() + amount);
            }

            /// <summary>
            /// The calibration transform maps the IMU's local offset to a world point, and the
            /// offset is then added. Stop runs before the positions are set, and the Kalman filter
            /// is recreated at the new point.
            /// </summary>
            public void Reset(Transform calibrationModelTransform, Vector3 offset)
            {
                Vector3 calibrationPosition = calibrationModelTransform.localToWorldMatrix.MultiplyPoint3x4(
                    imuTransform.LocalPosition
                );
                calibrationPosition += offset;

                Stop();
                _deltaTime = 0;

                modelPosition = calibrationPosition;
                worldIMUPosition = calibrationPosition;

                _kalmanFilter = KalmanFilter3D.Create(worldIMUPosition);
                previousIMUWorldRotation = Quaternion.Identity;
            }

            /// <summary>
            /// Sensors without an MCU component are left untouched. Trapezoid integration produces
            /// a position estimate, but the Kalman filter's output replaces both position and
            /// velocity at the end.
            /// </summary>
            public void Update(SmartsuitProComponent smartsuitProComponent, float deltaTime)
            {
                MCUSensorComponent MCUComponent = smartsuitProComponent.GetMCUComponentForSensorType(sensorType);
                if (MCUComponent == null)
                {
                    return;
                }

                _deltaTime = deltaTime;

                //Update from latest

                Quaternion dataRotation = MCUComponent.entityWorldRotation;

                //Angular Velocity and Acceleration
                {
                    // On the first call after a reset the previous rotation is identity, so the
                    // increment equals the full current rotation.
                    Quaternion incrementalRotation = Quaternion.Inverse(previousIMUWorldRotation) * dataRotation;

                    worldIMURotationAcceleration = Quaternion.Inverse(worldIMURotationVelocity) * incrementalRotation;
                    worldIMURotationVelocity = incrementalRotation;
                    previousIMUWorldRotation = dataRotation;
                }


                //Next, poll the SensorData from provider to obtain acceleration data.
                Vector3 prevIMUWorldAcceleration = worldIMUAcceleration;
                Vector3 gravity = Vector3Extensions.Down * 1.01f; //Adding some extra length helps significantly improve readings from my experience.

                // The value is treated in units of G, since it is scaled by Physics.G before
                // integration.
                worldIMUAcceleration = MCUComponent.entityWorldAcceleration + gravity;

                Vector3 previousIMUWorldVelocity = worldIMUVelocity;

                // Averages the previous and current accelerations over deltaTime. For example,
                // accelerations of 2 and 4 with a deltaTime of 0.01 give a velocity change of
                // 0.03.
                Vector3 deltaAccWorld =
                    (worldIMUAcceleration * Physics.G + prevIMUWorldAcceleration * Physics.G) * deltaTime *
                    0.5f; // half of the integral trapezoid, so far.

                worldIMUVelocity += deltaAccWorld;
                Vector3 deltaVelWorld = ((worldIMUVelocity + previousIMUWorldVelocity) * deltaTime * 0.5f) +
                                        (deltaAccWorld * deltaTime); // completing the trapezoid.
                worldIMUPosition += deltaVelWorld;

                // The integrated position above only matters when the filter has to be created
                // here. After that, the filter's state replaces it.
                if (_kalmanFilter == null)
                {
                    _kalmanFilter = KalmanFilter3D.Create(worldIMUPosition);
                }


                // Locked sensors use UnsafeMotion and unlocked ones use Strict.
                KalmanFilter3D.ControlMode control = isLocked
                    ? KalmanFilter3D.ControlMode.UnsafeMotion
                    : KalmanFilter3D.ControlMode.Strict;


                Vector3 sensorAcceleration = MCUComponent.entityWorldAcceleration;

                // The prediction takes a plain 1 off Y instead of the 1.01-scaled gravity vector
                // used for worldIMUAcceleration.
                sensorAcceleration.Y -= 1f;

                Vector3 modelVelocity = monkeyModel.velocity;
                // The prediction is given the ground-contact velocity, not the integrated
                // worldIMUVelocity. For feet this is the velocity UpdateMonkeyModel computed
                // earlier in the frame.
                _kalmanFilter.PredictFlexible(
                    modelVelocity,
                    sensorAcceleration * Physics.G,
                    control
                );

                worldIMUPosition = _kalmanFilter.GetPosition();
                worldIMUVelocity = _kalmanFilter.GetVelocity();
            }

            /// <summary>
            /// Finite-difference motion of the mount point since the last call, divided by the
            /// deltaTime stored by Update. The filter then takes the new mount position as a
            /// measurement with sigma 0.05, pulling the estimate toward the skeleton.
            /// </summary>
            public void UpdateModelData()
            {
                Vector3 currentModelPosition = ModelIMUPosition;
                Vector3 currentModelVelocity = (currentModelPosition - modelPosition) / _deltaTime;

                modelAcceleration = (currentModelVelocity - modelVelocity) / (float)Math.Sqrt(_deltaTime);
                modelVelocity = currentModelVelocity;
                modelPosition = currentModelPosition;

                if (_kalmanFilter != null)
                {
                    _kalmanFilter.SetSigma(0.05);
                    _kalmanFilter.Update(currentModelPosition);
                }

                if (sensorType.IsFoot() && !isLocked)
                {
                    TimeAfterLock += _deltaTime;
                }
            }

            /// <summary>
            /// A positive Y means the estimate sits above the sensor's mount on the skeleton.
            /// SensorsWeightSumUnaligned averages these offsets.
            /// </summary>
            public Vector3 CalculateWorldModelDifference()
            {
                return worldIMUPosition - ModelIMUPosition;
            }

            /// <summary>
            /// The filter is recreated at the restored modelPosition, not at worldIMUPosition. The
            /// ground-contact fields are copied into the existing object, so the snapshot's
            /// instance stays separate.
            /// </summary>
            public void RetrieveModelData(RichIMUSensorRuntimeData sensorData, MonkeyData monkeyData)
            {
                modelPosition = sensorData.modelPosition;
                modelVelocity = sensorData.modelVelocity;
                modelAcceleration = sensorData.modelAcceleration;
                _kalmanFilter = KalmanFilter3D.Create(modelPosition);

                worldIMUPosition = sensorData.worldIMUPosition;
                worldIMUVelocity = sensorData.worldIMUVelocity;
                worldIMUAcceleration = sensorData.worldIMUAcceleration;
                worldIMURotationVelocity = sensorData.worldIMURotationVelocity;
                worldIMURotationAcceleration = sensorData.worldIMURotationAcceleration;
                previousIMUWorldRotation = sensorData.previousIMUWorldRotation;
                monkeyModel.position = monkeyData.position;
                monkeyModel.previousRelativeConctact = monkeyData.previousRelativeConctact;
                monkeyModel.contact = monkeyData.contact;
                monkeyModel.velocity = monkeyData.velocity;
                monkeyModel.acceleration = monkeyData.acceleration;
            }
        }
    }
}
