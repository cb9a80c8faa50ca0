/*
 * Rebuilds a humanoid pose frame by frame from recorded SmartsuitPro sensor curves. Each sensor's
 * orientation key becomes a world bone rotation, several chest or hip sensors are averaged into
 * one joint each, and spine and neck joints are interpolated between them before
 * InverseKinematicSolver.SolveHierarchy runs over the whole chain. The constructor must finish
 * first: it maps sensors to joint indices, caches centre-of-mass and sensor offsets, and loads the
 * timestamp, foot-lock and forward-correction curves, and only then swaps each joint's transform
 * for a TransformHandle. Update(frameIndex) is the per-frame step, and with accelerations enabled
 * it also refreshes the accelerations, handles, lock states, timestamp and sensor positions that
 * the interface getters read. ExtractFootBoneTranformTracks drives Update over every timestamp key
 * to bake foot poses relative to the centre of mass, and the nested MCUCurveCollection turns one
 * sensor's curves into corrected rotations and accelerations.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Helper;
using Entities.Helper.IK;
using Entities.Physics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Entities.Components.Locomotion
{
    /// <summary>
    /// Fast and lightweight forward solver for SmartsuitPro V2
    /// </summary>
    public class SmartsuitProFastSolver : INewtonoid, ISmartsuitProData, ILockProvider
    {
        private KinematicModelComponent _kinematicModelComponent;
        // Stores evaluated world transforms for all bones this frame
        private KinematicJoint[] _joints;

        /// <summary>
        /// Per-frame timestamps; its key count sets how many frames ExtractFootBoneTranformTracks
        /// solves, and its key times feed _timestamp.
        /// </summary>
        private FloatCurve _timestampCurve;
        /// <summary>
        /// Sensors that own a joint, keyed by the joint index their rotation is written to; two
        /// sensors on one joint make the constructor's Add throw.
        /// </summary>
        private Dictionary<int, MCUCurveCollection> _singleSensors;
        /// <summary>
        /// Chest and hip may each carry several sensors, whose rotations Update averages into a
        /// single joint.
        /// </summary>
        private List<MCUCurveCollection> _chestSensor;
        private List<MCUCurveCollection> _hipSensor;
        /// <summary>
        /// Index of the Chest joint; Update copies the Spine3 rotation into it rather than reading
        /// a sensor.
        /// </summary>
        private int _chestJointIndex;
        private int _hipJointIndex;
        private int _spine1Index;
        private int _spine2Index;
        private int _spine3Index;
        private int _neckIndex;
        private int _headIndex;

        /// <summary>
        /// Each entry is a joint index, a centre-of-mass point in that joint's space already scaled
        /// to world size, and its weight; _comTotalMass is the sum of the weights and the divisor
        /// in CalculateCOM.
        /// </summary>
        private List<(int jointIndex, Vector3 offset, float weight)> _comOffsets;
        private float _comTotalMass;

        // Offset map
        private Dictionary<SmartsuitMCUSensorType, (int, Vector3)> _mcuOffset;
        /// <summary>
        /// Sensor world positions from the last UpdateIMUPositions call, read by GetSensorPosition.
        /// </summary>
        private Dictionary<SmartsuitMCUSensorType, Vector3> _mcuWorldPositions;
        /// <summary>
        /// Bone to joint index for bones that have a sensor; TryAdd keeps the first sensor mapped
        /// to a bone.
        /// </summary>
        private Dictionary<HumanBodyBone, int> _humanoidJointIndexLookup;

        // Extra Tracks for IK
        private Dictionary<HumanBodyBone, FloatCurve> _lockCurves;
        /// <summary>
        /// Both feet start locked until the first UpdateLocks call.
        /// </summary>
        private Dictionary<HumanBodyBone, bool> _lockStates;
        /// <summary>
        /// Gets one entry per sensor type at construction, so SensorAvailable uses its keys as the
        /// list of present sensors.
        /// </summary>
        private Dictionary<SmartsuitMCUSensorType, Vector3> _worldAcceleration;
        /// <summary>
        /// Only the two feet are registered, so GetCollider throws for any other bone.
        /// </summary>
        private Dictionary<HumanBodyBone, ICollider> _colliders;
        // handle updating forward direction during offline playback

        private FloatCurve _trackerOrientationCorrection;

        /// <summary>
        /// One handle per joint; InsertHandles puts them in place of the joints' original
        /// transforms, so the solved pose is exposed through these handles.
        /// </summary>
        private TransformHandle[] _transformHandles;
        /// <summary>
        /// Time of the last solved frame; stays zero until Update runs with accelerations enabled.
        /// </summary>
        private TimeLong _timestamp = TimeLong.zero;
        private TransformHandle _rootTransformHandle = new TransformHandle("ROOT", true);
        public bool IsPlayBack => true;
        public FloatCurve GetTimestampCurve() => _timestampCurve;

        /// <summary>
        /// With a null time action or Newton component the constructor returns at once, leaving the
        /// solver without joints, sensors or curves.
        /// </summary>
        public SmartsuitProFastSolver(TimeAction sspTimeAction, SmartsuitProComponent smartsuitProComponent, NewtonComponent newtonComponent)
        {
            if (sspTimeAction == null || newtonComponent == null)
                return;

            _kinematicModelComponent = newtonComponent.GetOrAddIfNotExistKinematicModel();

            var humanoid = newtonComponent.humanoidComponent;
            var hips = newtonComponent.humanoidComponent.hip.entity.transform;
            var endEffectors = new ITransform[] {
                humanoid.leftfoot.entity.transform,
                humanoid.rightfoot.entity.transform,
                humanoid.lefthand.entity.transform,
                humanoid.righthand.entity.transform,
                humanoid.head.entity.transform
        };

            // Joint chain from the hips out to both feet, both hands and the head; later code
            // reads index 0 as the hips.
            _joints = InverseKinematicSolver.BuildJointHierarchy(hips, endEffectors);
            _singleSensors ??= new Dictionary<int, MCUCurveCollection>();
            _hipSensor ??= new List<MCUCurveCollection>();
            _chestSensor ??= new List<MCUCurveCollection>();
            _humanoidJointIndexLookup ??= new Dictionary<HumanBodyBone, int>();
            _worldAcceleration ??= new Dictionary<SmartsuitMCUSensorType, Vector3>();

            // Each MCU's byte address is cast to its sensor type, which picks the bone and so the
            // joint that its curves drive.
            foreach (var mcu in smartsuitProComponent.GetAllMCUComponents())
            {
                var type = (SmartsuitMCUSensorType) mcu.byteAddr;
                var humanType = SmartsuitProNewtonRelations.SensorToBoneTypes[type];
                var curveCollection = new MCUCurveCollection(mcu, sspTimeAction);
                var transform = humanoid.GetBoneEntity(humanType).transform;
                // Throws if the bone is not in the joint chain, so every sensor bone must lie
                // between the hips and one of the end effectors.
                var index = GetJointIndexFor(transform);
                // Chest and hip sensors share one joint each and are gathered in lists for
                // averaging; every other sensor owns its joint.
                if (humanType == HumanBodyBone.Chest)
                {
                    _chestSensor.Add(curveCollection);
                    _chestJointIndex = index;
                }
                else if (humanType == HumanBodyBone.Hips)
                {
                    _hipSensor.Add(curveCollection);
                    _hipJointIndex = index;
                }
                else
                {
                    _singleSensors.Add(GetJointIndexFor(transform), curveCollection);
                }
                _humanoidJointIndexLookup.TryAdd(humanType, index);
                // Add throws if two MCUs report the same byte address.
                _worldAcceleration.Add(type, Vector3.Zero);


            }
            _spine1Index = GetJointIndexFor(humanoid.GetBoneEntity(HumanBodyBone.Spine).transform);
            _spine2Index = GetJointIndexFor(humanoid.GetBoneEntity(HumanBodyBone.Spine2).transform);
            _spine3Index = GetJointIndexFor(humanoid.GetBoneEntity(HumanBodyBone.Spine3).transform);
            _neckIndex = GetJointIndexFor(humanoid.GetBoneEntity(HumanBodyBone.Neck).transform);
            _headIndex = GetJointIndexFor(humanoid.GetBoneEntity(HumanBodyBone.Head).transform);
            _comOffsets = new List<(int, Vector3, float)>();
            // Only joints whose transform is still a TransformComponent are checked, which holds
            // until InsertHandles runs. The local point is scaled by the absolute X of the bone's
            // lossy scale; a point (0, 0.1, 0) on a bone scaled by -2 is stored as (0, 0.2, 0).
            for (int i = 0; i < _joints.Length; i++)
            {
                if (_joints[i].transform is TransformComponent tc)
                {
                    var com = tc.entity.GetComponent<CenterOfMassComponent>();
                    if (com != null)
                    {
                        _comOffsets.Add((i, com.LocalPosition * Math.Abs(tc.lossyScale.X), com.Weight));
                        _comTotalMass += com.Weight;
                    }
                }
            }

            _mcuOffset = new Dictionary<SmartsuitMCUSensorType, (int, Vector3)>();
            _mcuWorldPositions = new Dictionary<SmartsuitMCUSensorType, Vector3>();
            // Each mapped sensor is tied to the joint GetIndexForMCUBone picks, which needs the
            // sensor lists filled above; a type with no joint throws there.
            foreach (var pair in newtonComponent.imuTransformMap)
            {
                var jointIndex = GetIndexForMCUBone(pair.Key);
                Vector3 offset = pair.Value.component.LocalPosition;
                _mcuOffset.Add(pair.Key, (jointIndex, offset));
                _mcuWorldPositions.Add(pair.Key, Vector3.Zero);

            }

            // get tracks
            GetAdditionalTracks(sspTimeAction);
            // Must come after every GetJointIndexFor call and the centre-of-mass scan, because it
            // replaces each joint's TransformComponent with a handle and those comparisons and
            // type checks would then fail.
            InsertHandles();
            // Runs after InsertHandles so the collider is bound to the foot's handle; throws if no
            // sensor was mapped to the foot bone.
            AddCollider(HumanBodyBone.LeftFoot, humanoid);
            AddCollider(HumanBodyBone.RightFoot, humanoid);

            // Linear search by reference over the joint chain.
            int GetJointIndexFor(TransformComponent transformComponent)
            {
                for (int i = 0; i < _joints.Length; i++)
                {
                    if (_joints[i].transform == transformComponent)
                        return i;
                }

                throw new Exception($"Joints list incomplete for {newtonComponent}");
            }
        }

        /// <summary>
        /// Resamples only the orientation and acceleration curves, which are read by key index;
        /// forward-direction and calibration curves are evaluated by time and left as they are. The
        /// correction curve is resampled to the timestamp's new key count so both index the same
        /// frames.
        /// </summary>
        public void Resample(int fps = 100)
        {
            foreach (var pack in _singleSensors)
                pack.Value.Resample(fps);

            foreach (var cpack in _chestSensor)
                cpack.Resample(fps);

            foreach (var hpack in _hipSensor)
                hpack.Resample(fps);

            _timestampCurve = _timestampCurve.ResampleCurve(fps);
            _trackerOrientationCorrection = _trackerOrientationCorrection?.ResampleCurve(fps, _timestampCurve.keyCount);
        }

        private void AddCollider(HumanBodyBone bone, HumanoidComponent humanoid)
        {
            _colliders ??= new Dictionary<HumanBodyBone, ICollider>();
            // Add throws if the same bone is registered twice.
            _colliders.Add(bone, new ColliderHandle(_joints[_humanoidJointIndexLookup[bone]].transform, humanoid.GetBoneEntity(bone).GetComponentWithInterface<ICollider>()));
        }


        private void InsertHandles()
        {

            _transformHandles = new TransformHandle[_joints.Length];

            for (int i = 0; i < _joints.Length; i++)
            {
                // A handle is named after its entity when the joint transform is a
                // TransformComponent, otherwise after its index, such as Bone7.
                string name = (_joints[i].transform as TransformComponent)?.entity.name ?? $"Bone{i}";
                _transformHandles[i] = new TransformHandle(name);
                _joints[i].transform = _transformHandles[i];
            }
        }

        /// <summary>
        /// Copies the solved world pose into the handles; it runs after SolveHierarchy and after
        /// SetHipPosition so GetTransform callers see the current frame.
        /// </summary>
        private void UpdateHandles()
        {
            for (int i = 0; i < _joints.Length; i++)
            {
                _transformHandles[i].SetWorldPosition(_joints[i].position);
                _transformHandles[i].SetWorldRotation(_joints[i].rotation);
            }
        }

        /// <summary>
        /// Takes the first curve whose path ends in .TimeStamp. The two foot-lock curves are looked
        /// up under fixed paths along the main target's leg chain, and the forward-direction
        /// correction curve is optional: without it Update uses zero correction.
        /// </summary>
        public void GetAdditionalTracks(TimeAction sspTimeAction)
        {
            foreach (var aKeyPair in sspTimeAction.fCurves.GetAllCurves())
            {
                if (aKeyPair.path.EndsWith(".TimeStamp"))
                {
                    _timestampCurve = aKeyPair as FloatCurve;
                    break;
                }
            }

            _lockCurves ??= new Dictionary<HumanBodyBone, FloatCurve>();
            _lockStates ??= new Dictionary<HumanBodyBone, bool>();
            _lockCurves.Add(HumanBodyBone.LeftFoot, sspTimeAction.fCurves.GetCurve(StringUtils.Combine("*MainTarget*", "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLocked", '|')) as FloatCurve);
            _lockCurves.Add(HumanBodyBone.RightFoot, sspTimeAction.fCurves.GetCurve(StringUtils.Combine("*MainTarget*", "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLocked", '|')) as FloatCurve);
            _lockStates.Add(HumanBodyBone.LeftFoot, true);
            _lockStates.Add(HumanBodyBone.RightFoot, true);

            // Throws only after the lock curves are registered; construction aborts either way.
            if (_timestampCurve == null)
                throw new Exception($"{sspTimeAction} has no Timestamp curve");
            _trackerOrientationCorrection = sspTimeAction.fCurves.GetCurve(StringUtils.Combine("SmartSuitPro", "!.SmartsuitProComponent.ForwardDirectionCorrection", '|')) as FloatCurve;

        }

        private void UpdateLocks(TimeLong time)
        {
            _lockStates[HumanBodyBone.LeftFoot] = _lockCurves[HumanBodyBone.LeftFoot].EvaluateBool(time);
            _lockStates[HumanBodyBone.RightFoot] = _lockCurves[HumanBodyBone.RightFoot].EvaluateBool(time);
        }

        /// <summary>
        /// Frame index is turned into time at a fixed 100 frames per second, matching Resample's
        /// default; frame 250 evaluates the lock curves at 2.5 s.
        /// </summary>
        private void UpdateLocks(int index)
        {
            var time = TimeLong.Seconds(index / 100.0f);
            UpdateLocks(time);
        }
        /// <summary>
        /// Sensors that own a joint are found by type; paired hip and chest sensors fall back to
        /// the shared joint, so LeftChest returns _chestJointIndex. Any other unregistered type
        /// throws.
        /// </summary>
        public int GetIndexForMCUBone(SmartsuitMCUSensorType mcuType)
        {
            foreach (var pack in _singleSensors)
            {
                if (pack.Value.mCUSensorComponent.smartsuitSensorType == mcuType)
                    return pack.Key;
            }

            return mcuType switch
            {
                SmartsuitMCUSensorType.LeftHip or SmartsuitMCUSensorType.RightHip => _hipJointIndex,
                SmartsuitMCUSensorType.LeftChest or SmartsuitMCUSensorType.RightChest => _chestJointIndex,
                _ => throw new Exception($"{mcuType} is not indexed.")
            };
        }

        /// <summary>
        /// A sensor's world position is its joint position plus the offset turned by the joint
        /// rotation. Sensors bound to the chest joint are placed from Spine3, which holds the
        /// averaged chest rotation.
        /// </summary>
        public void UpdateIMUPositions()
        {
            foreach (var pair in _mcuOffset)
            {
                var jointIndex = pair.Value.Item1;
                if (jointIndex == _chestJointIndex)
                    jointIndex = _spine3Index;

                var relation = _joints[jointIndex];
                var dfoot = relation.position + relation.rotation.MultiplyWithVector(pair.Value.Item2);
                _mcuWorldPositions[pair.Key] = dfoot;
            }
        }

        public Vector3 GetSensorPosition(SmartsuitMCUSensorType sensorType)
        {
            return _mcuWorldPositions[sensorType];
        }
        /// <summary>
        /// Retrieves the world position and rotation (orientation) of a specific joint.
        /// </summary>
        /// <param name="index">The index of the joint in the _joints array.</param>
        /// <param name="quaternion">The world rotation of the joint.</param>
        /// <param name="position">The world position of the joint.</param>
        public void GetPositionRotationFor(int index, out Quaternion quaternion, out Vector3 position)
        {
            quaternion = _joints[index].rotation;
            position = _joints[index].position;
        }

        /// <summary>
        /// Running mean through Lerp with weight 1/count: the first rotation is taken whole (t =
        /// 1), the second is blended halfway, the third at one third, so each input ends up with
        /// equal weight. An empty list yields identity. Each sensor's forward correction is set
        /// before reading because it changes the yaw in its rotation.
        /// </summary>
        private Quaternion AverageWorldBoneTransformRotation(List<MCUCurveCollection> collection, int frameIndex, float forwardCorrection)
        {
            int count = 1;
            Quaternion current = Quaternion.Identity;
            foreach (var c in collection)
            {
                c.SetforwardDirectionCorrection(forwardCorrection);
                current = Quaternion.Lerp(current, c.GetWorldBoneTransformRotation(frameIndex), 1.0f / count);
                count++;
            }
            return current;
        }

        /// <summary>
        /// With flipped set, source A is first turned by the quaternion (0, 0, 1, 0), a half turn
        /// about its own Z axis, before blending toward B by t.
        /// </summary>
        private void LerpJoint(int target, int SourceA, int SourceB, float t, bool flipped = true)
        {
            var recordA = _joints[SourceA].rotation;
            var recordB = _joints[SourceB].rotation;
            if (flipped)
                recordA *= new Quaternion(0, 0, 1, 0);
            _joints[target].rotation = Quaternion.Lerp(recordA, recordB, t);
        }

        /// <summary>
        /// Order matters: sensor rotations first, then the averaged chest and hips, then the
        /// interpolated joints that read them, then the hierarchy solve. Passing
        /// includeAccelerations false also skips handles, locks, timestamp and sensor positions,
        /// which keep their previous values.
        /// </summary>
        public void Update(int frameIndex, bool includeAccelerations = true)
        {
            // Update all Top-Level IMU tracker offsets
            var trackerOffset = _trackerOrientationCorrection?.GetKeyValue(Math.Min(_trackerOrientationCorrection.keyCount - 1, frameIndex)) ?? 0;
            // The correction key is clamped to the curve's last key, so later frames reuse its
            // final value, and is zero without a curve; it is applied to each sensor before its
            // rotation is read.
            foreach (var pack in _singleSensors)
            {
                pack.Value.SetforwardDirectionCorrection(trackerOffset);
                _joints[pack.Key].rotation = pack.Value.GetWorldBoneTransformRotation(frameIndex);
                if (includeAccelerations)
                    _worldAcceleration[pack.Value.SensorType] = pack.Value.GetWorldAcceleration(frameIndex);
            }

            // calculate estimated cum rotation for co joints
            _joints[_spine3Index].rotation = AverageWorldBoneTransformRotation(_chestSensor, frameIndex, trackerOffset);
            _joints[_hipJointIndex].rotation = AverageWorldBoneTransformRotation(_hipSensor, frameIndex, trackerOffset);

            //Interpolate Spine and Neck
            LerpJoint(_spine1Index, _hipJointIndex, _spine3Index, 0.333f);
            LerpJoint(_spine2Index, _hipJointIndex, _spine3Index, 0.666f);
            // flips because of flipping from unity to NED
            _joints[_chestJointIndex].rotation = _joints[_spine3Index].rotation;
            LerpJoint(_neckIndex, _chestJointIndex, _headIndex, 0.5f, false);


            // Runs only once every joint rotation is set, since it works over the whole chain.
            InverseKinematicSolver.SolveHierarchy(_joints);

            if (includeAccelerations)
            {
                foreach (var c in _chestSensor)
                    _worldAcceleration[c.SensorType] = c.GetWorldAcceleration(frameIndex);

                foreach (var c in _hipSensor)
                    _worldAcceleration[c.SensorType] = c.GetWorldAcceleration(frameIndex);

                // Handles are refreshed after the solve so they mirror this frame's pose.
                UpdateHandles();
                UpdateLocks(frameIndex);
                UpdateTime(frameIndex);
                UpdateIMUPositions();
            }
        }

        /// <summary>
        /// Past the last timestamp key the previous timestamp is kept.
        /// </summary>
        private void UpdateTime(int frameIndex)
        {
            if (_timestampCurve.keyCount > frameIndex)
                _timestamp = _timestampCurve.GetKeyTime(frameIndex);
        }

        /// <summary>
        /// Weighted mean of each segment's world centre of mass, found as joint position plus
        /// joint-rotated offset. Weights 2 and 1 at (0, 1, 0) and (0, 0.4, 0) give (0, 0.8, 0).
        /// With no centre-of-mass components the sum and the total are both zero and every axis
        /// comes out NaN.
        /// </summary>
        public Vector3 CalculateCOM()
        {
            Vector3 weightedSum = Vector3.Zero;

            foreach (var com in _comOffsets)
            {
                Vector3 segmentPosition = _joints[com.jointIndex].position +
                                          _joints[com.jointIndex].rotation.MultiplyWithVector(com.offset);

                weightedSum += segmentPosition * com.weight;
            }

            return weightedSum / _comTotalMass;
        }
        /// <summary>
        /// Builds a fresh solver, runs Update with accelerations for every timestamp key, and
        /// records each foot joint's rotation and its position relative to that frame's centre of
        /// mass. It returns true whenever it finishes; missing curves or sensors throw instead.
        /// </summary>
        public static bool ExtractFootBoneTranformTracks(
                    TimeAction sspTimeAction,
                    SmartsuitProComponent ssp,
                    NewtonComponent newton,
            out Vector3Curve leftposition,
            out Vector3Curve rightposition,
            out QuaternionCurve leftorientation,
            out QuaternionCurve rightorientation
                )
        {
            var me = new SmartsuitProFastSolver(sspTimeAction, ssp, newton);
            var timestampCurve = me.GetTimestampCurve() ?? throw new Exception($"{sspTimeAction} has not Timestamp curve");
            int frameCount = timestampCurve.keyCount;

            // Cache indices once
            int lIndex = me.GetIndexForMCUBone(SmartsuitMCUSensorType.LeftFoot);
            // Both feet must have their own sensors, otherwise GetIndexForMCUBone throws.
            int rIndex = me.GetIndexForMCUBone(SmartsuitMCUSensorType.RightFoot);

            // Allocate keys for all four curves
            leftposition = new Vector3Curve(frameCount, CurveKeyType.SAMPLED, false, 1);
            rightposition = new Vector3Curve(frameCount, CurveKeyType.SAMPLED, false, 1);
            leftorientation = new QuaternionCurve(frameCount, CurveKeyType.SAMPLED, false, 1);
            rightorientation = new QuaternionCurve(frameCount, CurveKeyType.SAMPLED, false, 1);

            Vector3 com = Vector3.Zero;
            for (int i = 0; i < frameCount; i++)
            {
                me.Update(i);

                com = me.CalculateCOM();

                me.GetPositionRotationFor(lIndex, out var lRot, out var lPos);
                me.GetPositionRotationFor(rIndex, out var rRot, out var rPos);

                // A foot at (0.1, 0.05, 0.2) with the centre of mass at (0, 0.9, 0) is stored as
                // (0.1, -0.85, 0.2).
                leftposition.SetKeyValue(i, lPos - com);
                leftorientation.SetKeyValue(i, lRot);

                rightposition.SetKeyValue(i, rPos - com);
                rightorientation.SetKeyValue(i, rRot);
            }

            // Bind shared timestamp curve
            leftposition.SetTimestampCurve(timestampCurve);
            // All four curves get the same timestamp curve, whose key count equals the number of
            // keys written above.
            rightposition.SetTimestampCurve(timestampCurve);
            leftorientation.SetTimestampCurve(timestampCurve);
            rightorientation.SetTimestampCurve(timestampCurve);

            return true;
        }

        public Vector3 GetCenterOfMass() => CalculateCOM();

        /// <summary>
        /// Moving the hips from (0, 1, 0) to (0.5, 1, 0) shifts every joint by (0.5, 0, 0); handles
        /// and sensor positions are then refreshed to match.
        /// </summary>
        public void SetHipPosition(Vector3 hipPosition)
        {
            // 1. Calculate the delta: How far is the new project hip from the current solve?
            var v = hipPosition - _joints[0].position;

            // 2. Shift the entire hierarchy.
            // Every child joint preserves its local rotation but adopts the new world space base.
            InverseKinematicSolver.MoveHierarchy(_joints, v);

            UpdateHandles();
            UpdateIMUPositions();
        }

        public Vector3 GetHipPosition() => _joints[0].position;

        public ITransform GetHipsTransform() => _joints[0].transform;

        #region ISmartsuitProData Explicit Implementations

        /// <summary>
        /// Returns the joint's handle, since InsertHandles replaced the original transforms; throws
        /// for a bone with no sensor.
        /// </summary>
        public ITransform GetTransform(HumanBodyBone humanBodyBone) => _joints[_humanoidJointIndexLookup[humanBodyBone]].transform;
        Vector3 ISmartsuitProData.GetWorldAcceleration(SmartsuitMCUSensorType type) => _worldAcceleration[type];
        float ISmartsuitProData.Timestamp() => _timestamp.GetSeconds();
        /// <summary>
        /// The correction holds only until the next Update, which sets every sensor's correction
        /// from the correction curve again.
        /// </summary>
        void ISmartsuitProData.UpdateSensorsForwardDirection(float correction)
        {
            foreach (var pack in _singleSensors)
                pack.Value.SetforwardDirectionCorrection(correction);

            foreach (var cpack in _chestSensor)
                cpack.SetforwardDirectionCorrection(correction);

            foreach (var hpack in _hipSensor)
                hpack.SetforwardDirectionCorrection(correction);
        }
        public ITransform GetRootTransform() => _rootTransformHandle;
        #endregion

        #region Locking
        public bool GetLocked(HumanBodyBone humanBodyBone) => _lockStates[humanBodyBone];
        #endregion

        public ICollider GetCollider(HumanBodyBone humanBodyBone) => _colliders[humanBodyBone];
        /// <summary>
        /// True for each sensor type registered at construction.
        /// </summary>
        public bool SensorAvailable(SmartsuitMCUSensorType type) => _worldAcceleration.ContainsKey(type);


        /// <summary>
        /// Holds the curves of one sensor, matched by its byte address, and turns their keys into
        /// entity-space bone rotations and accelerations under a yaw correction.
        /// </summary>
        public class MCUCurveCollection
        {
            public MCUSensorComponent mCUSensorComponent;
            public byte byteAddr;
            public int frame;
            public TimeLong time;
            public int sampledKeyCount;
            private Quaternion _currentWorldBoneRotation = Quaternion.Identity;
            private Vector3 _currentWorldAcceleration = Vector3.UnitY;

            /// <summary>
            /// Set once in UpdateStatic from the calibration curve evaluated at time.
            /// </summary>
            private Quaternion _calibrationOffset;
            /// <summary>
            /// Yaw about the down axis whose angle is the forward direction's Y component plus the
            /// correction; rebuilt whenever the correction changes.
            /// </summary>
            private Quaternion _suitWorldRotation;
            private Vector3 _forwardDirection;
            private float _forwardDirectionCorrection;


            public Vector3Curve forwardDirectionCurve;
            public Vector3Curve calibrationOffsetCurve;
            public QuaternionCurve quaternionCurve;
            public Vector3Curve accelerationCurve;
            public SmartsuitMCUSensorType SensorType => (SmartsuitMCUSensorType)byteAddr;

            /// <summary>
            /// Evaluated at construction with time as it stands then; a missing forward curve gives
            /// a zero forward angle.
            /// </summary>
            private void UpdateStatic()
            {
                _forwardDirection = forwardDirectionCurve?.Evaluate(time) ?? Vector3.Zero; // normalized forwarddarction
                _suitWorldRotation = NumericsExtension.AngleAxis(_forwardDirection.Y + _forwardDirectionCorrection, -Vector3.UnitY);
                _calibrationOffset = calibrationOffsetCurve.Evaluate(time).Euler();
            }
            /// <summary>
            /// Reuses the forward direction cached by UpdateStatic, so only the correction term
            /// changes.
            /// </summary>
            public void SetforwardDirectionCorrection(float value)
            {
                _forwardDirectionCorrection = value;
                _suitWorldRotation = NumericsExtension.AngleAxis(_forwardDirection.Y + _forwardDirectionCorrection, -Vector3.UnitY);

            }
            /// <summary>
            /// The sensor-frame acceleration is turned by the sensor orientation at the same key,
            /// converted from NED to the entity frame, then yawed by the suit rotation. An index
            /// past either curve returns zero.
            /// </summary>
            public Vector3 GetWorldAcceleration(int index)
            {

                if (accelerationCurve.keyCount > index && quaternionCurve.keyCount > index)
                {
                    var acceleration = quaternionCurve.GetKeyValue(index).MultiplyWithVector(accelerationCurve.GetKeyValue(index)).FromNEDToEntities();
                    return _suitWorldRotation.MultiplyWithVector(acceleration);
                }
                return Vector3.Zero;
            }
            /// <summary>
            /// Like GetWorldAcceleration but also returns the raw sensor-frame value, and throws
            /// instead of returning zero when the index is past the acceleration curve.
            /// </summary>
            public void GetAccelerations(int index ,out Vector3 world, out Vector3 local)
            {
                if(accelerationCurve.keyCount > index)
                {
                    local = accelerationCurve.GetKeyValue(index);
                    var acceleration = quaternionCurve.GetKeyValue(index).MultiplyWithVector(local).FromNEDToEntities();
                    world =  _suitWorldRotation.MultiplyWithVector(acceleration);
                    return;
                }
                throw new NotSupportedException($"{index} out of bound for Accleration Curve {accelerationCurve.keyCount}.");
            }

            /// <summary>
            /// The calibration offset applies in the sensor's own frame, the recorded orientation
            /// follows, and the suit yaw is applied last in world space. An index past the curve
            /// returns identity.
            /// </summary>
            public Quaternion GetWorldBoneTransformRotation(int index)
            {
                if (quaternionCurve.keyCount > index)
                {
                    var record = quaternionCurve.GetKeyValue(index).FromNEDToEntities();
                    return _suitWorldRotation * record *_calibrationOffset;
                }
                return Quaternion.Identity;
            }
            public void Resample(int fps = 100)
            {
                quaternionCurve = quaternionCurve.ResampleCurve(fps);
                accelerationCurve = accelerationCurve.ResampleCurve(fps);
            }
            /// <summary>
            /// Picks every curve path containing the byte address as two hex digits in parentheses,
            /// byte 10 giving (0A), and files it by its last dotted segment; a later match
            /// overwrites an earlier one and other segments are ignored. The scan holds the curve
            /// set's lock.
            /// </summary>
            public MCUCurveCollection(MCUSensorComponent mcu, TimeAction sspAction)
            {
                mCUSensorComponent = mcu;
                byteAddr = mcu.byteAddr;
                string byteString = "(" + BitConverter.ToString(new byte[] { byteAddr }) + ")";
                lock (sspAction.fCurves.curveThreadLock)
                {
                    foreach (var anim in sspAction.fCurves.pathedCurves)
                    {
                        if (anim.Key.Contains(byteString))
                        {
                            var split = anim.Key.Split(".");
                            switch (split[^1])
                            {
                                case "Acceleration":
                                    accelerationCurve = anim.Value as Vector3Curve;
                                    break;
                                case "Quaternion":
                                    quaternionCurve = anim.Value as QuaternionCurve;
                                    break;
                                case "forwardDirection":
                                    forwardDirectionCurve = anim.Value as Vector3Curve;
                                    break;
                                case "CalibrationOffset":
                                    calibrationOffsetCurve = anim.Value as Vector3Curve;
                                    break;
                            }
                        }

                    }
                }

                // Needs calibrationOffsetCurve from the scan above, since UpdateStatic evaluates
                // it without a null check.
                UpdateStatic();
            }
        }
    }
}
