/*
 * Estimates a body root (hip) position each frame by comparing where each suit sensor should be,
 * according to its Kalman filter driven by measured world acceleration, with where the posed body
 * model (the INewtonoid) currently puts that sensor. The constructor builds one RichIMUSensor per
 * sensor type, binds each one's position and rotation getters to the body model, and resets
 * everything onto the model's pose. Each Update runs these steps in order: tracker error,
 * acceleration binding, foot contact model and filter prediction, foot snapping, a weighted
 * average of sensor offsets, foot anchoring, optional tracker and airtime corrections, and the hip
 * write. After the hip write, the new model positions are fed back into every filter as
 * measurements. StoreRuntimeState and RestoreRuntimeState snapshot this state for copying, and
 * UpdateFastForward replays buffered frames through the same Update path.
 */
#nullable enable
using EntityMathematics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using MessagePack;
using Entities.Animation.Layers.PostProcess;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics.Extensions;
using Entities.Components.LiveInput;
using Serilog;
using EntityTypes;
using Entities.Persistence;
using EntityTypes.Color;
using EntityTypes.Animation;
using Entities.Abstractions.Helper;
using Entities.Physics;
using Entities.Helper;


namespace Entities.Components.Locomotion.LocomotionEngine2Five
{
    /// <summary>
    /// The model reference is swapped by SetNewton, by the three-argument Update and during fast
    /// forward. The sensor getters read the _newtonoid field each time they are invoked, so they
    /// always query whichever model is current.
    /// </summary>
    public class SensorBodyModel25 : ISensorBodyModel<SensorBodyModelRuntimeData>
    {
        public const float DISABLED_SNAPSPACING_STEP_HEIGHT = 100f;
        /// <summary>
        /// Compared against the int value of trackerAttachedToBone. Together with TrackerConfidence
        /// &gt; 0, this gates the tracker error updates in TrackerStatus and Update.
        /// </summary>
        private const int TrackedBoneLimit = 23;
        /// <summary>
        /// When true, a locked sensor gets weight 100 in SensorsWeightSumUnaligned instead of 1000.
        /// UpdateFastForward forces it false while replaying.
        /// </summary>
        public bool RealtimeMode;
        /// <summary>
        /// When set, Update pulls the new candidate back toward the previous bodyPosition once
        /// AirTime passes 0.8.
        /// </summary>
        public bool RealTimeSaferails;
        /// <summary>
        /// When set, Update calls TrackerWeightOverride on the candidate position.
        /// </summary>
        public bool BufferBehaviour;
        /// <summary>
        /// TrackerStatus sets the TTL to 30 on every frame a tracker is attached and otherwise
        /// counts it down by deltaTime. The property therefore stays true for 30 deltaTime units
        /// after the tracker is detached.
        /// </summary>
        public bool PositionTrackerAvailable => _trackerAvailableTTL > 0f;
        private float _trackerAvailableTTL = 0f;
        private INewtonoid _newtonoid;
        private ITransform hipTransform => _newtonoid.GetHipsTransform();
        private readonly ILogger _logger;
        public Vector3 centerOfGravity = Vector3.Zero;
        /// <summary>
        /// The list is built in enum order and never reordered. StoreRuntimeState and
        /// RestoreRuntimeState pair sensor snapshots and the lowestSensor index by this position.
        /// </summary>
        public readonly List<RichIMUSensor> sensors;
        public IReadOnlyDictionary<SmartsuitMCUSensorType, RichIMUSensor> sensorTypeToRichSensorMap { get; private set; }
        /// <summary>
        /// Throws KeyNotFoundException for SmartsuitMCUSensorType.Unknown, because the constructor
        /// never creates that sensor.
        /// </summary>
        public RichIMUSensor GetRichSensor(SmartsuitMCUSensorType sensorType) => sensorTypeToRichSensorMap[sensorType];
        
        /// <summary>
        /// A private copy that is refilled from the caller's parameters on each Update, so the
        /// caller's object is never held between frames.
        /// </summary>
        private readonly BodyModelParam _param = new BodyModelParam();

        private float currentTime;
        /// <summary>
        /// Holds the foot whose collider bottom is lowest. FindAndSetLowestSensor measures this as
        /// ModelIMUPosition.Y minus monkeyModel.position.Y. Reset sets it to null, and a snapshot
        /// index of -1 also restores it as null.
        /// </summary>
        private RichIMUSensor? lowestSensor;
        public Vector3 bodyPosition { get; private set; } = Vector3.Zero;
        public Vector3 bodyVelocity { get; private set; } = Vector3.Zero;
        public Vector3 bodyAcceleration { get; private set; } = Vector3.Zero;
        /// <summary>
        /// Grows by deltaTime on every update. In this class it returns to 0 only through Reset,
        /// CopyFrom, or a key-driven foot lock in UpdateLocksFromProvider.
        /// </summary>
        public float AirTime;
        
        private KalmanFilter3D _bodyFilter;

        private float _vpWeight = 0;
        /// <summary>
        /// True only for a bone index in [0, LastBone). Both tracker correction methods require
        /// this as well as positive confidence.
        /// </summary>
        private bool IsTrackerAttached => _param.trackerAttachedToBone >= 0 && _param.trackerAttachedToBone < HumanBodyBone.LastBone;

        /// <summary>
        /// Eases toward TrackerErrorTarget in Update. TrackerErrorTarget is the tracker's reported
        /// position minus the model bone's position.
        /// </summary>
        public Vector3 TrackerError { get; private set; } = Vector3.Zero;
        public Vector3 TrackerErrorTarget { get; private set; } = Vector3.Zero;

        [Obsolete]
        public Vector3 leftFootPreIKPosition { get; private set; } = Vector3.Zero;
        [Obsolete]
        public Vector3 rightFootPreIKPosition { get; private set; } = Vector3.Zero;
        
        /// <summary>
        /// These anchor fields hold the state of UnTrackedWeight: which sensor anchors the body,
        /// the ground point where it was first seen, and a 0..1 blend strength that ramps up while
        /// the anchored foot stays locked.
        /// </summary>
        public HumanBodyBone _anchoredBone;
        public SmartsuitMCUSensorType _anchoredSensor;
        public Vector3 _anchorPosition;
        public float _anchorActuation;

        /// <summary>
        /// The order matters here. The getters must be bound before Reset, because each sensor's
        /// Reset invokes its position getter. The sensor map must exist before Reset, which applies
        /// the offset to the model hip and re-seats every filter on the model pose.
        /// </summary>
        public SensorBodyModel25(INewtonoid newtonoid, Vector3 offset)
        {
            _logger = Abstractions.Helper.Logger.GetLogger<SensorBodyModel25>();
            _newtonoid = newtonoid;
            this.sensors = new List<RichIMUSensor>();
            foreach (SmartsuitMCUSensorType sensorType in Enum.GetValues(typeof(SmartsuitMCUSensorType)))
            {
                // Unknown is skipped, so the map and list hold only real sensor types.
                if (sensorType == SmartsuitMCUSensorType.Unknown) { continue; }

                RichIMUSensor sensor = new RichIMUSensor(sensorType, SmartsuitProComponent.ConvertMCUSensorTypeToHumanBodyBone(sensorType));
                sensors.Add(sensor);
            }

            SyncSensorGetters();
            KalmanReset();
            
            ConstructRichSensorCache();
            
            this.currentTime = 0f;
            this.Reset(offset);
        }

        /// <summary>
        /// Recreates every sensor's filter at its current worldIMUPosition, discarding the filter's
        /// accumulated state.
        /// </summary>
        public void KalmanReset()
        {
            foreach (var sensor in sensors)
            {
                sensor.ResetKalmanFilter();
            }
        }

        public void SetNewton(INewtonoid newtonoid)
        {
            _newtonoid = newtonoid;
            SyncSensorGetters();
        }

        /// <summary>
        /// Fast forward uses this overload once per buffered frame, each time with that frame's
        /// body model.
        /// </summary>
        public void Update(INewtonoid newtonoid, ISmartsuitProData sspData, BodyModelParam inputParam)
        {
            _newtonoid = newtonoid;
            SyncSensorGetters();
            this.Update(sspData, inputParam);
        }

        private void SyncSensorGetters()
        {
            foreach (RichIMUSensor richSensor in sensors)
            {
                // The foreach variable is fresh on each iteration, so each lambda captures its own
                // sensor rather than the last one.
                richSensor.SetSensorPositionInput(() => _newtonoid.GetSensorPosition(richSensor.sensorType));
                
                richSensor.SetSensorRotationInput(() => _newtonoid.GetTransform(richSensor.humanBodyBone).GetWorldRotation());
            }
        }

        /// <summary>
        /// The model's hip from the previous frame is the reference here. The sensor offsets are
        /// averaged relative to it, and the result becomes the new hip through
        /// AdaptSensorsToModelPosition.
        /// </summary>
        public void Update(ISmartsuitProData smartsuitProComponent, BodyModelParam inputParam)
        {
            _param.CopyFrom(inputParam);
            this.currentTime = smartsuitProComponent.Timestamp();

            // Capping at 1 limits how far a stalled frame can integrate. Note that _param and
            // currentTime are already updated before the early return.
            float deltaTime = Mathf.Min(_param.deltaTime, 1f);

            //Dont update if delta is equal or lower than 0!
            if (deltaTime <= 0) {
                return;
            }
            // Runs before the hip moves, so the error target is measured against last frame's
            // model pose.
            TrackerStatus(deltaTime);
            // The acceleration getters capture this frame's data object, so they must be rebound
            // before UpdateSensors invokes them.
            SetSensorsAccelerationProvider(smartsuitProComponent);
            UpdateSensors(deltaTime);
            // Snap locking snaps locked feet fully; when it is off only a gentle 10% snap per
            // frame is applied.
            SnapFeet(_param.snapLocking ? 1f : 0.1f);

            // This is the current hip plus the weighted mean of the differences between world and
            // model positions of the lower-body sensors.
            var unalignedBodyPoseCandidate = SensorsWeightSumUnaligned();
            // Blends the candidate toward the hip position that keeps the anchored foot on its
            // recorded ground point.
            UnTrackedWeight(ref unalignedBodyPoseCandidate);
            if (BufferBehaviour)
                TrackerWeightOverride(ref unalignedBodyPoseCandidate);
            if (RealTimeSaferails)
            {
                // Here bodyPosition is still last frame's value. With AirTime 3.5, InverseLerp
                // gives 0.5, so the candidate moves halfway back and is fully frozen from 4 on.
                // Between 0.8 and 1.2 only Y is held back; at AirTime 1.0 it is blended halfway.
                if (AirTime > 3f)
                    unalignedBodyPoseCandidate = Vector3.Lerp(unalignedBodyPoseCandidate, bodyPosition, Mathf.InverseLerp(3f, 4f, AirTime));
                else if (AirTime > .8f)
                    unalignedBodyPoseCandidate.Y = Mathf.Lerp(unalignedBodyPoseCandidate.Y, bodyPosition.Y, Mathf.InverseLerp(.8f, 1.2f, AirTime));
            }
            this.bodyPosition = unalignedBodyPoseCandidate;

            // Must follow the bodyPosition assignment, because it writes the hip and then measures
            // every sensor against the moved model.
            this.AdaptSensorsToModelPosition();
            centerOfGravity = bodyPosition + _param.cogOffset;

            if ((int)_param.trackerAttachedToBone < TrackedBoneLimit && _param.TrackerConfidence > 0)
            {
                // The ease rate is deltaTime times confidence. For example, with deltaTime 0.01
                // and confidence 1, the error closes 1% of the gap per frame.
                TrackerError = Vector3.Lerp(TrackerError, TrackerErrorTarget, _param.deltaTime * _param.TrackerConfidence);
            }
            else
            {
                TrackerErrorTarget = Vector3.Zero;
                // Without a tracker, the error decays by a fixed 1% per frame regardless of
                // deltaTime.
                TrackerError = Vector3.Lerp(TrackerError, Vector3.Zero, 0.01f);
            }
        }

        /// <summary>
        /// Shifts all positional state, including each sensor's world and model positions and its
        /// filter position, by the same amount, while leaving velocities unchanged.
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
                // The target is tracker position minus model position. Moving the model by the
                // amount lowers the target by the same amount, which keeps it consistent without
                // resetting it.
                TrackerErrorTarget -= amount;
            }

            bodyPosition += amount;

            centerOfGravity += amount;
            leftFootPreIKPosition += amount;
            rightFootPreIKPosition += amount;
            for(int i = 0, ic = sensors.Count; i < ic; i++)
            {
                sensors[i].Teleport(amount);
            }
        }

        /// <summary>
        /// Moves the model hip by the offset and re-seats every sensor on the resulting model pose.
        /// Both feet start locked with TimeAfterLock 0, so the first frames weigh them heavily.
        /// </summary>
        public void Reset(Vector3 offset)
        {
            _newtonoid.SetHipPosition(_newtonoid.GetHipPosition() + offset);
            bodyPosition = _newtonoid.GetHipPosition();
            foreach (RichIMUSensor sensor in sensors)
            {
                sensor.Reset(offset);
                if (sensor.sensorType.IsFoot())
                {
                    sensor.isLocked = true;
                    sensor.TimeAfterLock = 0f;
                }
            }

            bodyVelocity = Vector3.Zero;
            bodyAcceleration = Vector3.Zero;
            currentTime = 0;
            lowestSensor = null;

            _param.Reset();

            // This uses the offset, not cogOffset; the next Update recomputes it with cogOffset.
            centerOfGravity = bodyPosition + offset;

            _vpWeight = 0f;
            TrackerError = Vector3.Zero;
            _trackerAvailableTTL = 0f;
            AirTime = 0f;
            
            _anchoredBone = 0;
            // LeftHip is not a foot, and this class locks only foot sensors. The next
            // UnTrackedWeight call therefore finds it unlocked and picks a foot as the new anchor.
            _anchoredSensor = SmartsuitMCUSensorType.LeftHip;
            _anchorActuation = 0f;

            _anchorPosition = default;
            _trackerAvailableTTL = 0;

            TrackerErrorTarget = default;

            TrackerError = default;
        }

        /// <summary>
        /// The target is only refreshed while the tracker check passes; otherwise the last target
        /// remains until Update clears it.
        /// </summary>
        private void TrackerStatus(float deltaTime)
        {
            if ((int)_param.trackerAttachedToBone < TrackedBoneLimit && _param.TrackerConfidence > 0f)
            {
                var ntvTrackerPos = _newtonoid.GetTransform(_param.trackerAttachedToBone).GetWorldPosition();
                var trackerPosition = _param.trackerBonePosition;

                TrackerErrorTarget = trackerPosition - ntvTrackerPos;
            }

            _trackerAvailableTTL = IsTrackerAttached ? 30f : Mathf.Max(0f, _trackerAvailableTTL - deltaTime);
        }

        /// <summary>
        /// Keeps a ground contact point for a foot. previousRelativeConctact stores last frame's
        /// IMU-to-collider-bottom vector in bone-local space. Rotating it by the current bone
        /// rotation shows how rotation alone moved the contact. The contact is flattened onto Y =
        /// 0, and monkeyModel.position becomes that contact minus the current IMU-to-bottom vector.
        /// As a result, position.Y equals the IMU's height above the collider bottom, and velocity
        /// and acceleration are finite differences over deltaTime.
        /// </summary>
        private void UpdateMonkeyModel(RichIMUSensor richSensor, float deltaTime)
        {
            Quaternion ikBoneWorldRotation = richSensor.GetBoneWorldRotation();
            Vector3 lowestPointOnCollider = _newtonoid.GetCollider(richSensor.humanBodyBone).LowestPoint();
            
            Vector3 currentToPreviousContact = ikBoneWorldRotation.MultiplyWithVector(richSensor.monkeyModel.previousRelativeConctact);
            Vector3 currentContact = richSensor.monkeyModel.contact;
            Vector3 currentContactRelativeToPreviousContact = currentContact - currentToPreviousContact;
            // Despite its name, this vector points from the model IMU to the collider's lowest
            // point.
            Vector3 currentLowestPointOnColliderToModelLowestPointOnCollider = lowestPointOnCollider - richSensor.ModelIMUPosition;
            
            currentContact = currentContactRelativeToPreviousContact + currentLowestPointOnColliderToModelLowestPointOnCollider;
            currentContact.Y = 0f;
            currentContactRelativeToPreviousContact = currentContact - currentLowestPointOnColliderToModelLowestPointOnCollider;
            
            Vector3 previousVelocity = richSensor.monkeyModel.velocity;
            richSensor.monkeyModel.velocity = (currentContactRelativeToPreviousContact - richSensor.monkeyModel.position) / deltaTime;
            richSensor.monkeyModel.acceleration = (richSensor.monkeyModel.velocity - previousVelocity) / deltaTime;
            
            richSensor.monkeyModel.contact = currentContact;
            richSensor.monkeyModel.position = currentContactRelativeToPreviousContact;
            richSensor.monkeyModel.previousRelativeConctact = Quaternion.Inverse(ikBoneWorldRotation).MultiplyWithVector(currentLowestPointOnColliderToModelLowestPointOnCollider);
        }
        
        /// <summary>
        /// Each lambda captures this frame's data object and its own sensor, and is invoked later
        /// by RichIMUSensor.Update.
        /// </summary>
        private void SetSensorsAccelerationProvider(ISmartsuitProData sspData)
        {
            for (int i = 0, ic = sensors.Count; i < ic; i++)
            {
                RichIMUSensor richSensor = sensors[i];
                richSensor.SetSensorInput(() => sspData.GetWorldAcceleration(richSensor.sensorType));
            }
        }
        
        private void UpdateSensors(float deltaTime)
        {
            // Incremented before the lock check, so a key-driven lock in the same frame still
            // zeroes it.
            this.AirTime += deltaTime;

            this.UpdateLocksFromProvider();

            for (int i = 0, ic = sensors.Count; i < ic; i++)
            {
                RichIMUSensor richSensor = sensors[i];
                
                if (richSensor.sensorType.IsFoot())
                {
                    // Must run before the sensor's Update, because the filter prediction uses the
                    // contact model's fresh velocity as its control input.
                    UpdateMonkeyModel(richSensor, deltaTime);
                }
                
                richSensor.Update(deltaTime);
            }

            FindAndSetLowestSensor();
        }
        
        /// <summary>
        /// ModelIMUPosition.Y minus monkeyModel.position.Y equals the collider bottom's world
        /// height, so this picks the foot that is lowest on the model. If no foot sensor exists,
        /// the previous value is kept.
        /// </summary>
        private void FindAndSetLowestSensor()
        {
            float lowestHeight = float.MaxValue;
            foreach (RichIMUSensor sensor in sensors)
            {
                if (sensor.sensorType.IsFoot())
                {
                    float currentHeight = sensor.ModelIMUPosition.Y - sensor.monkeyModel.position.Y;
                    if (lowestHeight > currentHeight)
                    {
                        lowestSensor = sensor;
                        lowestHeight = currentHeight;
                    }
                }
            }
        }

        private void UpdateLocksFromProvider()
        {
            // Locks change here only when keys drive them. Otherwise each foot keeps the lock it
            // was given by Reset.
            if (_param.useKeys)
            {
                var leftFootSensor = GetRichSensor(SmartsuitMCUSensorType.LeftFoot);
                leftFootSensor.isLocked = _param.leftFoot;
                // TimeAfterLock stays at 0 while locked and grows only when unlocked, in
                // UpdateModelData.
                if (leftFootSensor.isLocked) leftFootSensor.TimeAfterLock = 0;

                var rightFootSensor = GetRichSensor(SmartsuitMCUSensorType.RightFoot);
                rightFootSensor.isLocked = _param.rightFoot;
                if (rightFootSensor.isLocked) rightFootSensor.TimeAfterLock = 0;

                if (rightFootSensor.isLocked || leftFootSensor.isLocked)
                {
                    AirTime = 0;
                }
            }
        }

        
        /// <summary>
        /// Computes a weighted mean of the world-minus-model differences of the lower-body sensors,
        /// with separate weights for XZ and Y. The base weight is (1/speed²)² × 0.001, capped at
        /// 1000. A horizontal speed of 0.1 gives 1/0.01 = 100, so the weight is 100² × 0.001 = 10.
        /// Any speed of about 0.0316 or lower, including zero (infinite weight), hits the 1000 cap,
        /// so near-still sensors dominate the result.
        /// </summary>
        private Vector3 SensorsWeightSumUnaligned()
        {
            Vector3 weight = default;
            float weightY = 0f;
            float totalReferenceWeight = 0;
            float lowestHeight = float.MaxValue;
            float lowestHeightKalman = 0f;

            float scale = RealtimeMode ? 100f : 1000f;
            foreach (RichIMUSensor richSensor in sensors)
            {
                if (richSensor.sensorType.IsLowerBody())
                {
                    Vector3 worldIMUToModelIMUDifference = richSensor.worldIMUPosition - richSensor.ModelIMUPosition;
                    Vector3 sensorVelocity = richSensor.worldIMUVelocity;
                    float referenceWeightXZ = 1f / (sensorVelocity.X * sensorVelocity.X + sensorVelocity.Z * sensorVelocity.Z);
                    // The Y weight uses vertical speed only, so a foot sliding sideways can still
                    // anchor height.
                    float referenceWeightY = 1f / (sensorVelocity.Y * sensorVelocity.Y);
                    referenceWeightXZ = Mathf.Min(1000, referenceWeightXZ * referenceWeightXZ * .001f);
                    referenceWeightY = Mathf.Min(1000, referenceWeightY * referenceWeightY * .001f);
                    weight.X += worldIMUToModelIMUDifference.X * referenceWeightXZ;
                    weight.Z += worldIMUToModelIMUDifference.Z * referenceWeightXZ;
                    totalReferenceWeight += referenceWeightXZ;
                    weight.Y += worldIMUToModelIMUDifference.Y * referenceWeightY;
                    weightY += referenceWeightY;

                    // A locked sensor adds a fixed weight (scale) on all axes, on top of its
                    // speed-based weight.
                    if (richSensor.isLocked)
                    {
                        float weightXz = scale;
                        weight.X += worldIMUToModelIMUDifference.X * weightXz;
                        weight.Z += worldIMUToModelIMUDifference.Z * weightXz;
                        totalReferenceWeight += weightXz;
                        weight.Y += worldIMUToModelIMUDifference.Y * weightXz;
                        weightY += weightXz;

                        if (richSensor.sensorType.IsFoot())
                        {
                            float currentHeight = richSensor.ModelIMUPosition.Y - richSensor.monkeyModel.position.Y;
                            if (lowestHeight > currentHeight)
                            {
                                lowestHeight = currentHeight;
                                lowestHeightKalman = worldIMUToModelIMUDifference.Y;
                            }
                        }
                    }
                    else if (richSensor.sensorType.IsFoot() && richSensor.TimeAfterLock < 0.25f)
                    {
                        float weightXz = Mathf.Clamp01(1f - richSensor.TimeAfterLock * 10f) * scale;
                        weight.X += worldIMUToModelIMUDifference.X * weightXz;
                        weight.Z += worldIMUToModelIMUDifference.Z * weightXz;
                        totalReferenceWeight += weightXz;

                        float unlockWeightY = Mathf.Clamp01(1f - richSensor.TimeAfterLock * 4f) * scale;
                        weight.Y += worldIMUToModelIMUDifference.Y * unlockWeightY;
                        weightY += unlockWeightY;
                    }
                }
            }

            // Positions Y are always more unstable, so being anchored in feet height seems wise to avoid hips slightly sinking into the ground.
            if (lowestHeight < float.MaxValue)
            {
                weightY += 1000f;
                weight.Y += lowestHeightKalman * 1000f;
            }

            // Dividing by the summed weights turns the sums into averages, which are then added to
            // the current hip.
            weight.X /= totalReferenceWeight;
            weight.Z /= totalReferenceWeight;
            
            weight.Y /= weightY;

            return weight + _newtonoid.GetHipPosition();
        }

        /// <summary>
        /// Picks the foot with the smaller TimeAfterLock; on a tie, the right foot wins. While the
        /// anchored sensor is unlocked, the anchor is re-recorded at that foot's stable low point
        /// and the blend strength restarts at 0. While it stays locked, the blend strength grows by
        /// 0.01 per call, reaching full strength after 100 locked frames.
        /// </summary>
        public void UnTrackedWeight(ref Vector3 bodyPositionCandidate)
        {
            var pRichSensor = GetRichSensor(SmartsuitMCUSensorType.LeftFoot);
            var nRichSensor = GetRichSensor(SmartsuitMCUSensorType.RightFoot);
            var richSensor = pRichSensor.TimeAfterLock < nRichSensor.TimeAfterLock ? pRichSensor : nRichSensor;
            SmartsuitMCUSensorType sensorType = richSensor.sensorType;
            
            if (!GetRichSensor(_anchoredSensor).isLocked)
            {
                _anchorPosition = StableLowPoint(richSensor);
                _anchoredSensor = sensorType;
                _anchorActuation = 0f;
            }
            else
            {
                _anchorActuation = Mathf.Clamp01(_anchorActuation + 0.01f);

                // The hip transform still holds last frame's position here. Adding the
                // hip-minus-foot displacement to the recorded anchor gives the hip position that
                // would put the foot back on its anchor.
                Vector3 pos = StableLowPoint(GetRichSensor(_anchoredSensor));
                Vector3 displace = hipTransform.GetWorldPosition() - pos;
                Vector3 target = _anchorPosition + displace;
                if (_anchorActuation > 0)
                {
                    bodyPositionCandidate.X = Mathf.Lerp(bodyPositionCandidate.X, target.X, _anchorActuation);
                    bodyPositionCandidate.Z = Mathf.Lerp(bodyPositionCandidate.Z, target.Z, _anchorActuation);
                    // The Y blend uses the squared strength. At strength 0.5, X and Z move halfway
                    // while Y moves only 0.25 of the way.
                    bodyPositionCandidate.Y = Mathf.Lerp(bodyPositionCandidate.Y, target.Y, _anchorActuation * _anchorActuation);
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of the spacing. For example, Snap(0.37, 0.25) computes
        /// RoundToInt(1.48) = 1, giving 0.25.
        /// </summary>
        private static float Snap(float value, float snapSpacing)
        {
            return Mathf.RoundToInt(value / snapSpacing) * snapSpacing;
        }

        /// <summary>
        /// Combines the collider box's horizontal center with the height of its lowest point.
        /// </summary>
        private Vector3 StableLowPoint(RichIMUSensor sensor)
        {
            var collider = _newtonoid.GetCollider(sensor.humanBodyBone);
            Bounds aabb = collider.GetAABB();
            Vector3 lowestPoint = collider.LowestPoint();
            return new Vector3(aabb.Center.X, lowestPoint.Y, aabb.Center.Z);
        }

        /// <summary>
        /// The target hip is the current hip plus the tracker-to-bone error. Gaps over 0.5 units
        /// (squared length above 0.25) jump straight to the target, and gaps under 0.01 are left
        /// alone. Otherwise the step is a horizontal move of at most 0.01 in the gap's direction
        /// plus a vertical move clamped to ±0.1 and scaled by TrackerLevelConfidence. For example,
        /// a gap of (0.2, 0.05, 0) gives a step of (0.01, 0.05 × level, 0).
        /// </summary>
        public void TrackerWeightOverride(ref Vector3 bodyPose)
        {
            if (!IsTrackerAttached || _param.TrackerConfidence <= 0f) return;
            
            var trackerBonePos = _newtonoid.GetTransform(_param.trackerAttachedToBone).GetWorldPosition();
            
            // Note: This is the "final" position where the tracker is from the point of view of the newtonoid.
            var trackerPosition = _param.trackerBonePosition;
            
            var hipPos = _newtonoid.GetHipPosition();

            var adjustedTargetBodyPosition = hipPos + trackerPosition - trackerBonePos;
            var displacement = adjustedTargetBodyPosition - bodyPose;
            float distanceSquared = displacement.LengthSquared();
            if (distanceSquared > 0.25f)
            {
                bodyPose = adjustedTargetBodyPosition;
                return;
            }

            if (distanceSquared < 0.0001f) return;

            var horizontalDisplacement = new Vector2(displacement.X, displacement.Z);
            // A horizontal gap of 0.001 or less is used as it is instead of being stretched to
            // 0.01.
            if (horizontalDisplacement.Length() > 0.001f)
                horizontalDisplacement = Vector2.Normalize(horizontalDisplacement) * 0.01f;
            displacement.X = horizontalDisplacement.X;
            displacement.Z = horizontalDisplacement.Y;
            displacement.Y = Mathf.Clamp(displacement.Y, -0.1f, 0.1f) * _param.TrackerLevelConfidence;
            bodyPose = bodyPose + displacement;
        }
        /// <summary>
        /// Applies a horizontal and vertical translation to the root body position so that the attached tracker follows its target as closely as possible.
        /// </summary>
        public void TrackerWeight(ref Vector3 offset, ref float xzWeights, ref float yWeight)
        {
            if(_param.TrackerConfidence>0f)
                _logger.Information($"Bananas {_param.TrackerConfidence}");
            if (!IsTrackerAttached || _param.TrackerConfidence <= 0f) return;

            var trackerTransform = _newtonoid.GetTransform(_param.trackerAttachedToBone);
            var modelPosition = trackerTransform.GetWorldPosition();
            var targetPosition = _param.trackerBonePosition;
            
            // Draws a debug line from the model bone to the tracker target.
            EntitiesGizmo.DrawLine("", modelPosition, targetPosition, Color.magenta);

            var errorVector = targetPosition - modelPosition;
            // The gains scale with deltaTime. At deltaTime 0.01 and confidence 1, the horizontal
            // gain is 0.2. The same gains are added to the weight totals so the caller's later
            // division accounts for them.
            var horizontalSnapSpeed = 20f * _param.TrackerConfidence * _param.deltaTime;
            var verticalAlignmentConf = 10f * _param.TrackerLevelConfidence * _param.deltaTime;

            offset.X += errorVector.X * horizontalSnapSpeed;
            offset.Z += errorVector.Z * horizontalSnapSpeed;
            offset.Y += errorVector.Y * verticalAlignmentConf;

            xzWeights = xzWeights + horizontalSnapSpeed;
            yWeight = yWeight + verticalAlignmentConf;
        }

        /// <summary>
        /// Must run after bodyPosition is final. Each sensor then reads its moved model position,
        /// derives model velocity and acceleration, and corrects its filter with that position.
        /// </summary>
        private void AdaptSensorsToModelPosition()
        {
            this._newtonoid.SetHipPosition(bodyPosition);
            foreach (var richSensor in sensors)
            {
                richSensor.UpdateModelData();
            }
        }

        /// <summary>
        /// Zeroes body and per-sensor motion and replaces each contact model, leaving positions
        /// untouched.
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
        /// For locked feet only, this replaces the velocity with the contact model's velocity and
        /// pulls the height so the collider bottom lands on a multiple of snapSpacing. With spacing
        /// 0.2 and a bottom at 0.07, RoundToInt(0.35) = 0, so the IMU target height is just
        /// position.Y. When snapSpacing is 0 or less, the target equals the current height and only
        /// the velocity changes.
        /// </summary>
        private void SnapFeet(float t = 1f)
        {
            for (int i = 0, ic = sensors.Count; i < ic; i++)
            {
                RichIMUSensor richSensor = sensors[i];
                if (richSensor.isLocked && richSensor.sensorType.IsFoot())
                {
                    richSensor.worldIMUVelocity = richSensor.monkeyModel.velocity;
                    float footHeight = richSensor.worldIMUPosition.Y - richSensor.monkeyModel.position.Y;
                    if (_param.snapSpacing > 0)
                        footHeight = Mathf.RoundToInt(footHeight / _param.snapSpacing) * _param.snapSpacing;
                    // This edits only the copies that SensorsWeightSumUnaligned reads this frame.
                    // The next sensor Update overwrites both from the filter.
                    richSensor.worldIMUPosition.Y = Mathf.Lerp(richSensor.worldIMUPosition.Y, footHeight + richSensor.monkeyModel.position.Y, t);
                }
            }
        }
    
        /// <summary>
        /// Shifts the model bone by the sensor's world-minus-model offset, so the foot IK target
        /// follows the filtered sensor.
        /// </summary>
        public Vector3 GetFootIKTarget(SmartsuitMCUSensorType sensorType)
        {
            RichIMUSensor richSensor = GetRichSensor(sensorType);
            ITransform transform = _newtonoid.GetTransform(richSensor.humanBodyBone);
            var ikTarget = richSensor.worldIMUPosition + (transform.GetWorldPosition() - richSensor.ModelIMUPosition);
            return ikTarget;
        }
        

        /// <summary>
        /// When the check fails, the body is reset to unit Y with zero motion and false is
        /// returned.
        /// </summary>
        private bool ValidateBodyPosition()
        {
            if (!bodyPosition.IsVectorValid())
            {
                _logger.Warning("BodyPosition is not valid. Stopping current motion.");
                bodyPosition = Vector3.UnitY;
                bodyVelocity = Vector3.Zero;
                bodyAcceleration = Vector3.Zero;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Dictionary.Add throws if two sensors share a type.
        /// </summary>
        private void ConstructRichSensorCache()
        {
            var cache = new Dictionary<SmartsuitMCUSensorType, RichIMUSensor>();
            foreach (RichIMUSensor sensor in sensors)
            {
                cache.Add(sensor.sensorType, sensor);
            }
            
            sensorTypeToRichSensorMap = cache;
        }

        /// <summary>
        /// Copies the state of the given SensorBodyModel25 into this instance
        /// </summary>
        /// <param name="sensorBodyModel25"></param>
        public void CopyFrom(SensorBodyModel25 sensorBodyModel25)
        {
            TimeLong timestamp = TimeLong.Seconds(currentTime);

            RestoreRuntimeState(sensorBodyModel25.StoreRuntimeState(timestamp));
            
            AirTime = sensorBodyModel25.AirTime;
            _anchoredBone = sensorBodyModel25._anchoredBone;
            _anchoredSensor = sensorBodyModel25._anchoredSensor;
            _anchorActuation = sensorBodyModel25._anchorActuation;
            _anchorPosition = sensorBodyModel25._anchorPosition;
            _trackerAvailableTTL = sensorBodyModel25._trackerAvailableTTL;
            TrackerErrorTarget = sensorBodyModel25.TrackerErrorTarget;
            TrackerError = sensorBodyModel25.TrackerError;
        }
        
        /// <summary>
        /// All three arrays must have equal, non-zero length. Each frame runs through the full
        /// Update with RealtimeMode off, so locked sensors weigh 1000. The original model and mode
        /// are restored once the replay loop finishes.
        /// </summary>
        public void UpdateFastForward(INewtonoid[] newtonoid, ISmartsuitProData[] suitoid, BodyModelParam[] bodyModelParams)
        {
            INewtonoid originalNewtonoid = _newtonoid;

            
            if (newtonoid == null || newtonoid.Length == 0 || newtonoid.Length != suitoid.Length ||
                suitoid.Length != bodyModelParams.Length)
                throw new Exception("Fastforward failed - buffers not ready!");

            bool originalRealtimeMode = this.RealtimeMode;
            this.RealtimeMode = false;
            
            for (int i = 0; i < newtonoid.Length; i++)
            {
                Update(newtonoid[i], suitoid[i], bodyModelParams[i]);
            }

            //put back the realtime newtonoid
            _newtonoid = originalNewtonoid;
            SyncSensorGetters();
            this.RealtimeMode = originalRealtimeMode;
        }

        /// <summary>
        /// The filters and contact models are stored as clones, so later updates do not alter a
        /// stored snapshot. lowestSensor is saved as its list index, or -1 when null.
        /// </summary>
        public SensorBodyModelRuntimeData StoreRuntimeState(TimeLong actionLocalTime)
        {
            var sensorBodyModelRuntimeData = new SensorBodyModelRuntimeData
            {
                bodyPosition = this.bodyPosition,
                bodyVelocity = this.bodyVelocity,
                bodyAcceleration = this.bodyAcceleration,
                currentTime = this.currentTime,
                localTime = actionLocalTime.GetSeconds(),
                lowestSensor = sensors.FindIndex(e => e == this.lowestSensor),
                param = this._param != null ?
                    new BodyModelParam()
                        {
                            leftFoot = _param.leftFoot,
                            rightFoot = _param.rightFoot,
                            
                            useKeys = _param.useKeys,
                            snapLocking = _param.snapLocking,
                            snapSpacing = _param.snapSpacing,
                            
                            trackerBonePosition = _param.trackerBonePosition,
                            trackerBoneRotation = _param.trackerBoneRotation,
                            trackerAttachedToBone = _param.trackerAttachedToBone,
                            TrackerConfidence = _param.TrackerConfidence,
                            TrackerLevelConfidence = _param.TrackerLevelConfidence,
                            
                            cogOffset = _param.cogOffset
                        }
                    : new BodyModelParam(),
                centerOfGravity = this.centerOfGravity,
                vpWeight = this._vpWeight,
                trackerError = TrackerError,
                leftFootPreIKPosition = leftFootPreIKPosition,
                rightFootPreIKPosition = rightFootPreIKPosition,
                
                hipsPosition = hipTransform.localPosition,
                hipsRotation = hipTransform.localRotation,
            };

            // Snapshots are appended in list order; RestoreRuntimeState reads them back by the
            // same index.
            foreach (RichIMUSensor sensor in this.sensors)
            {
                sensorBodyModelRuntimeData.sensorsData.Add(sensor.StoreModelData());
                sensorBodyModelRuntimeData.monkeyDatas.Add(sensor.monkeyModel.Clone());
            }

            return sensorBodyModelRuntimeData;
        }

        /// <summary>
        /// A null snapshot or one with a different sensor count is ignored entirely. Locks and
        /// TimeAfterLock are not part of the restore.
        /// </summary>
        public void RestoreRuntimeState(SensorBodyModelRuntimeData runtimeData)
        {
            if (runtimeData == null || runtimeData.sensorsData.Count != this.sensors.Count)
            {
                return;
            }

            this.bodyPosition = runtimeData.bodyPosition;

            for (int i = 0; i < this.sensors.Count; i++)
            {
                this.sensors[i].RetrieveModelData(runtimeData.sensorsData[i], runtimeData.monkeyDatas[i]);
            }

            this.bodyVelocity = runtimeData.bodyVelocity;
            this.bodyAcceleration = runtimeData.bodyAcceleration;
            this.currentTime = runtimeData.currentTime;
            this.lowestSensor = runtimeData.lowestSensor >= 0 ? this.sensors[runtimeData.lowestSensor] : null;

            this._param.CopyFrom(runtimeData.param);

            
            this.centerOfGravity = runtimeData.centerOfGravity;
            this._vpWeight = runtimeData.vpWeight;
            this.TrackerError = runtimeData.trackerError;

            this.leftFootPreIKPosition = runtimeData.leftFootPreIKPosition;
            this.rightFootPreIKPosition = runtimeData.rightFootPreIKPosition;
        }


        /// <summary>
        /// Per-sensor state: a Kalman filter predicts world position and velocity from acceleration
        /// and is corrected by the sensor's position on the model. The class also holds a ground
        /// contact model used for feet, and the foot lock state. The getters must be bound before
        /// Update, Reset or UpdateModelData invoke them.
        /// </summary>
        public class RichIMUSensor
        {
            public readonly SmartsuitMCUSensorType sensorType;
            public readonly HumanBodyBone humanBodyBone;
            


            // Kalman data
            public Vector3 worldIMUPosition = Vector3.Zero;
            public Vector3 worldIMUVelocity = Vector3.Zero;
            public Vector3 worldIMUAcceleration { get; private set; } = Vector3.Zero;

            private Func<Vector3> _imuOnModel;
            /// <summary>
            /// Evaluated on every read, so each access queries the body model's current pose.
            /// </summary>
            public Vector3 ModelIMUPosition => _imuOnModel.Invoke();

            private Func<Vector3> _colliderLowestPoint;
            public Vector3 LowestPointOnCollider => _colliderLowestPoint.Invoke();
            
            public Quaternion previousIMUWorldRotation = Quaternion.Identity;

            public Quaternion worldIMURotationVelocity { get; private set; } = Quaternion.Identity;
            public Quaternion worldIMURotationAcceleration { get; private set; } = Quaternion.Identity;

            public Vector3 modelPosition { get; private set; } = Vector3.Zero;
            public Vector3 modelVelocity { get; private set; } = Vector3.Zero;
            /// <summary>
            /// Starts as Down, and Stop resets it to Down.
            /// </summary>
            public Vector3 modelAcceleration { get; private set; } = Vector3Extensions.Down;

            public MonkeyData monkeyModel { get; set; }

            public bool isLocked { get; set; }
            public float TimeAfterLock { get; set; }

            private KalmanFilter3D _kalmanFilter;
            private float _deltaTime;

            public RichIMUSensor(SmartsuitMCUSensorType sensorType, HumanBodyBone humanBodyBone)
            {
                this.sensorType = sensorType;
                this.humanBodyBone = humanBodyBone;
                this.monkeyModel = new MonkeyData();
            }

            private Func<Vector3> _imuWorldAcceleration;
            private Func<Quaternion> _boneWorldRotation;
            public Quaternion GetBoneWorldRotation() => _boneWorldRotation.Invoke();

            
            public void Stop()
            {
                modelVelocity = Vector3.Zero;
                modelAcceleration = Vector3Extensions.Down;
                worldIMUVelocity = Vector3.Zero;
                worldIMUAcceleration = Vector3.Zero;
                worldIMURotationVelocity = Quaternion.Identity;
                worldIMURotationAcceleration = Quaternion.Identity;
                previousIMUWorldRotation = Quaternion.Identity;

                // A fresh contact model drops the stored contact and its velocity.
                monkeyModel = new MonkeyData();
            }

            public void Teleport(Vector3 amount)
            {
                worldIMUPosition += amount;
                modelPosition += amount;
                _kalmanFilter?.SetPosition(_kalmanFilter.GetPosition() + amount);
            }

            public void ResetKalmanFilter()
            {
                _kalmanFilter = KalmanFilter3D.Create(worldIMUPosition);
            }

            /// <summary>
            /// Reads the model position before Stop, then seats both the world and model positions
            /// on it and rebuilds the filter there.
            /// </summary>
            public void Reset(Vector3 offset)
            {
                var currentModelIMUPosition = _imuOnModel.Invoke();
                Stop();
                _deltaTime = 0f;
                modelPosition = currentModelIMUPosition;
                worldIMUPosition = currentModelIMUPosition;
                ResetKalmanFilter();
                previousIMUWorldRotation = Quaternion.Identity;
            }

            public void SetSensorPositionInput(Func<Vector3> imuPositionGetter)
            {
                _imuOnModel = imuPositionGetter;
            }

            /// <summary>
            /// Setup some neccesary data for the kalman to preditc/update the position, velocity of a body part
            /// </summary>
            /// <param name="sensorWorldAccelerationData"></param>
            public void SetSensorInput(Func<Vector3> sensorWorldAccelerationData)
            {
                _imuWorldAcceleration = sensorWorldAccelerationData;
            }

            public void SetSensorRotationInput(Func<Quaternion> rotationData)
            {
                _boneWorldRotation = rotationData;
            }
            
            public void Update(float deltaTime)
            {
                _deltaTime = deltaTime;
                var localWorldAcceleration = _imuWorldAcceleration.Invoke();
                // A locked sensor predicts in the filter's Locked mode.
                var flexibleMode = isLocked
                    ? KalmanFilter3D.ControlMode.Locked
                    : KalmanFilter3D.ControlMode.Unlocked;
                var acc = localWorldAcceleration;
                acc.Y -= 1; //Remove gravity from Y since positions should be relative to hip root.
                Vector3 monkeyModelVelocity = monkeyModel.velocity;
                // The contact model's velocity is passed to the prediction alongside the
                // acceleration. The acceleration is converted from g units by Helper.Physics.G.
                _kalmanFilter.PredictFlexible(monkeyModelVelocity, acc * Helper.Physics.G, flexibleMode);
                worldIMUPosition = _kalmanFilter.GetPosition();
                worldIMUVelocity = _kalmanFilter.GetVelocity();
            }

            public void UpdateModelData()
            {
                var currentModelIMUPosition = ModelIMUPosition;
                // This is a finite difference over the last update's deltaTime.
                var currentModelIMUVelocity = (currentModelIMUPosition - modelPosition) / _deltaTime;
                // Here the velocity change is divided by √deltaTime; for example, with deltaTime
                // 0.01 it is divided by 0.1.
                modelAcceleration = (currentModelIMUVelocity - modelVelocity) / (float)Math.Sqrt(_deltaTime);
                modelVelocity = currentModelIMUVelocity;
                modelPosition = currentModelIMUPosition;
                
                if (_kalmanFilter != null)
                {
                    // This is the measurement noise used when correcting the filter with the model
                    // position.
                    const double SENSOR_MODEL_BONE_DISTANCE_VARIANCE = 0.05;
                    _kalmanFilter.SetSigma(SENSOR_MODEL_BONE_DISTANCE_VARIANCE);
                    _kalmanFilter.Update(currentModelIMUPosition);
                }

                if (sensorType.IsFoot() && !isLocked)
                {
                    // Only unlocked feet accumulate this, which feeds the unlock fade and the
                    // anchor choice.
                    TimeAfterLock += _deltaTime;
                }
            }

            public Vector3 CalculateWorldModelDifference() => worldIMUPosition - ModelIMUPosition;

            public void RetrieveModelData(RichIMUSensorRuntimeData sensorData, MonkeyData monkeyData)
            {
                modelPosition = sensorData.modelPosition;
                modelVelocity = sensorData.modelVelocity;
                modelAcceleration = sensorData.modelAcceleration;
                // Set before the filter reset, so a missing filter is rebuilt at the restored
                // position.
                worldIMUPosition = sensorData.worldIMUPosition;

                if (sensorData.kalmanfilter == null)
                {
                    ResetKalmanFilter();
                }
                else
                {
                    _kalmanFilter = sensorData.kalmanfilter.Clone() as KalmanFilter3D;
                }

                worldIMUVelocity = sensorData.worldIMUVelocity;
                worldIMUAcceleration = sensorData.worldIMUAcceleration;
                worldIMURotationVelocity = sensorData.worldIMURotationVelocity;
                worldIMURotationAcceleration = sensorData.worldIMURotationAcceleration;
                previousIMUWorldRotation = sensorData.previousIMUWorldRotation;
                // These fields are copied into the existing contact model rather than replacing
                // it.
                monkeyModel.position = monkeyData.position;
                monkeyModel.previousRelativeConctact = monkeyData.previousRelativeConctact;
                monkeyModel.contact = monkeyData.contact;
                monkeyModel.velocity = monkeyData.velocity;
                monkeyModel.acceleration = monkeyData.acceleration;
            }
            
            /// <summary>
            /// The filter is cloned, so the snapshot does not share state with the live sensor.
            /// </summary>
            public RichIMUSensorRuntimeData StoreModelData()
            {
                return new RichIMUSensorRuntimeData
                {
                    modelPosition = this.modelPosition,
                    modelVelocity = this.modelVelocity,
                    modelAcceleration = this.modelAcceleration,
                    worldIMUPosition = this.worldIMUPosition,
                    worldIMUVelocity = this.worldIMUVelocity,
                    worldIMUAcceleration =  this.worldIMUAcceleration,
                    worldIMURotationVelocity =  this.worldIMURotationVelocity,
                    worldIMURotationAcceleration = this.worldIMURotationAcceleration,
                    previousIMUWorldRotation = this.previousIMUWorldRotation,
                    kalmanfilter =  this._kalmanFilter.Clone() as KalmanFilter3D
                };
            }
        }
    }
}
