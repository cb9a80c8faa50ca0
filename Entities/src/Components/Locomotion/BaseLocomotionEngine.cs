/*
 * Builds the BodyModelParam settings passed to a body model, either for live streaming or for
 * post-processing, and manages a tracker bound to a body bone. Tracker and snap-spacing properties
 * read and write through the LocomotionSettings object given to the constructor. Live steps reuse
 * one cached parameter object and advance a tracker timeout, resetting the tracker once it
 * expires. The post-process path builds a fresh object with snap locking and kinematics enabled
 * and a fixed 0.01 step. Subclasses supply foot locks, center of mass, hips transform and the
 * simulation life cycle.
 */
using System;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Entities.Animation.Actions;
using Entities.Animation;
using Entities.Components.LiveInput;
using Entities.Animation.AnimXCurves;
using EntityTypes.Animation;
using global::Entities.Animation.Layers.PostProcess;
using global::Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using global::Entities.Components.Animation;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using BodyModelParam = global::Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro.BodyModelParam;

namespace Entities.Components.Locomotion
{
    public abstract class BaseLocomotionEngine :
        ILocomotionEngine<SensorBodyModelRuntimeData>
    {
        /// <summary>
        /// Snap spacing sent to the body model when snap spacing is off or set to zero.
        /// </summary>
        public const float DISABLED_SNAPSPACING_STEP_HEIGHT = 100f;

        protected SmartsuitProComponent _smartsuitProComponent;
        protected LocomotionComponent _locomotionComponent;
        protected TimeAction _timeAction;
        protected IPostProcessable _constraint;
        protected LocomotionPost _locomotionPost;
        protected int _totalFrames;
        /// <summary>
        /// Every tracker and snap property below reads and writes through this field.
        /// </summary>
        internal LocomotionSettings _settings;
        /// <summary>
        /// Reused by every live step, so the object returned by GetLiveBodyModelParam is
        /// overwritten on the next call.
        /// </summary>
        private BodyModelParam _bodyModelParam = new BodyModelParam();
        /// <summary>
        /// When false, CalculateTrackerOrientationCorrection zeroes the correction velocity and
        /// returns without changing the correction.
        /// </summary>
        private bool UseOrientationCorrection { get; set; } = true;

        public BaseLocomotionEngine(LocomotionSettings syncronizedSettings)
        {
            _settings = syncronizedSettings;
        }

        public int trackerBindingBone { get => _settings.trackerBindingBone; set => _settings.trackerBindingBone = value; }
        public Vector3 trackerPosition { get => _settings.trackerPosition; set => _settings.trackerPosition = value; }
        public Quaternion trackerOrientation { get => _settings.trackerOrientation; set => _settings.trackerOrientation = value; }
        public float TrackerOrientationCorrection { get => _settings.TrackerOrientationCorrection; set => _settings.TrackerOrientationCorrection = value; }
        public float TrackerConfidence { get => _settings.TrackerConfidence; set => _settings.TrackerConfidence = value; }
        public float TrackerLevelConfidence { get => _settings.TrackerLevelConfidence; set => _settings.TrackerLevelConfidence = value; }
        public bool UseSnapSpacing { get => _settings.UseSnapSpacing; set => _settings.UseSnapSpacing = value; }
        public float SnapSpacing { get => _settings.SnapSpacing; set => _settings.SnapSpacing = value; }
        /// <summary>
        /// Negative spacing is made positive. For example, UseSnapSpacing true with SnapSpacing
        /// -0.3 gives 0.3, SnapSpacing 0 gives 100, and UseSnapSpacing false gives 100 whatever
        /// SnapSpacing holds.
        /// </summary>
        protected float SnapSpacingParamValue => UseSnapSpacing ? (SnapSpacing == 0 ? DISABLED_SNAPSPACING_STEP_HEIGHT : MathF.Abs(SnapSpacing)) : DISABLED_SNAPSPACING_STEP_HEIGHT;

        /// <summary>
        /// Fills the cached parameter object for one live step with snap locking off; foot locks
        /// come from the Live* hooks, which subclasses can override apart from the post-process
        /// ones.
        /// </summary>
        protected virtual BodyModelParam GetLiveBodyModelParam(float deltaTime)
        {
            // Time accumulates only while a tracker is attached, and a timeout of zero or less
            // never expires: with timeout 0.5 and deltaTime 0.2 the sum passes 0.5 on the third
            // call (0.6) and the tracker resets.
            if (HasTrackerAttached())
            {
                _trackerDeltaTime += deltaTime;
                if (_trackerBoneTimer > 0 && _trackerDeltaTime > _trackerBoneTimer)
                {
                    // The reset runs before the fields are copied, so this same step already sends
                    // the detached tracker values.
                    ResetTracker();
                }
            }

            _bodyModelParam.cogOffset = GetCenterOfMassOffset();
            _bodyModelParam.snapLocking = false;
            _bodyModelParam.trackerAttachedToBone = (HumanBodyBone)trackerBindingBone;
            _bodyModelParam.trackerBonePosition = trackerPosition;
            _bodyModelParam.trackerBoneRotation = trackerOrientation;
            _bodyModelParam.TrackerConfidence = TrackerConfidence;
            _bodyModelParam.TrackerLevelConfidence = TrackerLevelConfidence;
            _bodyModelParam.useKeys = true;
            _bodyModelParam.snapSpacing = SnapSpacingParamValue;
            _bodyModelParam.deltaTime = deltaTime;
            _bodyModelParam.leftFoot = LiveLeftFootLocked();
            _bodyModelParam.rightFoot = LiveRightFootLocked();
            _bodyModelParam.TrackerCorrectionValue = TrackerOrientationCorrection;
            _bodyModelParam.useSoftIK = true;
            _bodyModelParam.useMultiSensor = true;

            return _bodyModelParam;
        }

        /// <summary>
        /// Builds a new object on each call, unlike the live path, so earlier results stay intact;
        /// it uses the non-live foot lock hooks, snap locking and applyKinematic.
        /// </summary>
        protected virtual BodyModelParam GetPostProcessBodyModelParam()
        {
            return new BodyModelParam()
            {
                cogOffset = GetCenterOfMassOffset(),
                snapLocking = true,
                trackerAttachedToBone = (HumanBodyBone)trackerBindingBone,
                trackerBonePosition = trackerPosition,
                trackerBoneRotation = trackerOrientation,
                TrackerConfidence = TrackerConfidence,
                TrackerCorrectionValue = TrackerOrientationCorrection,
                TrackerLevelConfidence = TrackerLevelConfidence,
                useKeys = true,
                applyKinematic = true,
                snapSpacing = SnapSpacingParamValue,
                deltaTime = 0.01f,
                leftFoot = LeftFootLocked(),
                rightFoot = RightFootLocked(),
                useSoftIK = true,
                useMultiSensor = true
            };
        }

        protected abstract bool LeftFootLocked();
        protected abstract bool RightFootLocked();

        /// <summary>
        /// By default live foot locks equal the post-process ones.
        /// </summary>
        protected virtual bool LiveLeftFootLocked() => LeftFootLocked();
        protected virtual bool LiveRightFootLocked() => RightFootLocked();

        /// <summary>
        /// Center of mass relative to the hips' world position, sent as cogOffset.
        /// </summary>
        protected virtual Vector3 GetCenterOfMassOffset() => GetCenterOfMass() - hipsTransform.GetWorldPosition();

        protected abstract Vector3 GetCenterOfMass();
        protected abstract ITransform hipsTransform { get; }

        public virtual void SetLocomotion(LocomotionComponent locomotion)
        {
            _locomotionComponent = locomotion;
            // Reset runs after the component is stored, so a subclass Reset already sees the new
            // component.
            Reset();
        }

        public virtual void SetLocomotionConstraint(IPostProcessable constraint)
        {
            _constraint = constraint;
            var newConstraintLocomotionPost = (_constraint as global::Entities.Animation.Constraints.LocomotionConstraint)._locomotionPost;
            // The object casts force a reference comparison: layers are cleared and the post
            // object swapped only when the constraint carries a different LocomotionPost instance,
            // so passing the same one again keeps its layers.
            if ((object)newConstraintLocomotionPost != (object)_locomotionPost)
            {
                newConstraintLocomotionPost.ClearLayers();
                _locomotionPost = newConstraintLocomotionPost;
            }
        }

        public virtual void SetSmartsuitProComponent(SmartsuitProComponent smartsuitProComponent)
        {
            _smartsuitProComponent = smartsuitProComponent;
        }
        public virtual bool HasTrackerAttached()
        {
            // Bone indices 0 to 68 count as attached; ResetTracker stores 69, which reads as
            // detached.
            return trackerBindingBone >= 0 & trackerBindingBone < 69;
        }

        protected virtual void ResetTracker()
        {
            trackerBindingBone = 69;
            trackerPosition = Vector3.Zero;
            trackerOrientation = Quaternion.Identity;
            TrackerConfidence = 0f;
            TrackerLevelConfidence = 0f;
            _trackerBoneTimer = 0f;
            _trackerDeltaTime = 0f;
            _trackerOrientationCorrectionVelocity = 0f;
        }

        public abstract void OnEndPostProcess(bool isCompleted);
        public abstract void OnFrame(TimeLong time, int currentFrame);
        public abstract void OnPostProcessInterrupted();

        public abstract void OnStartPostProcess(int startFrame, int totalFrames, SensorBodyModelRuntimeData runtimeData, TimeAction srcAction, IPostProcessable postProcessable);
        public abstract void PlaybackTimeless(TimeLong deltaTime);
        public abstract void Reset();
        public abstract void SetPosition(Vector3 offset);
        protected abstract void RestoreSimulationState(SensorBodyModelRuntimeData data);
        public abstract SensorBodyModelRuntimeData StoreSimulationState(TimeLong actionTime);

        /// <summary>
        /// _trackerBoneTimer holds the timeout given to SetTracker, _trackerDeltaTime the time
        /// since that call, and _trackerOrientationCorrectionVelocity the smoothed rate used by
        /// SetSmoothTrackerOrientationCorrection.
        /// </summary>
        private float _trackerBoneTimer;
        private float _trackerDeltaTime;
        private float _trackerOrientationCorrectionVelocity;

        /// <summary>
        /// The target is first adjusted with Mathf.NearestAngle against the current value; then the
        /// velocity is lerped toward the remaining gap and applied for one step. For example, with
        /// a gap of 10, velocity 0 and deltaTime 0.1, the velocity becomes 1 and the correction
        /// rises by 0.1.
        /// </summary>
        protected void SetSmoothTrackerOrientationCorrection(float target, float deltaTime = 0.0333f)
        {
            var current = TrackerOrientationCorrection;
            target = Mathf.NearestAngle(current, target);
            var angleOver = target - current;
            _trackerOrientationCorrectionVelocity = Mathf.Lerp(_trackerOrientationCorrectionVelocity, angleOver, deltaTime);
            TrackerOrientationCorrection = current + _trackerOrientationCorrectionVelocity * deltaTime;
        }

        /// <summary>
        /// Restarts the timeout clock, so a timeout of zero or less keeps the tracker until it is
        /// replaced; the orientation correction and its velocity keep their current values.
        /// </summary>
        public virtual void SetTracker(HumanBodyBone trackerAttachedToBone, Vector3 position, Quaternion rotation, float timeout, float confidence, float levelConfidence, bool toggle)
        {
            _trackerBoneTimer = timeout;
            _trackerDeltaTime = 0;
            trackerBindingBone = (int)trackerAttachedToBone;
            trackerPosition = position;
            trackerOrientation = rotation;
            TrackerConfidence = confidence;
            TrackerLevelConfidence = levelConfidence;
        }

        /// <summary>
        /// Overwrites the keys of vector3Curve from startFrame up to its existing key count with
        /// samples of the action's X, Y and Z float curves at frame times frameTime. The key count
        /// stays the same. If any of the three curves is missing or isn't a FloatCurve, no key
        /// changes.
        /// </summary>
        protected void ResampleFromFCurve(EntityComponent component, TimeAction action, string attribute, Vector3Curve vector3Curve, int startFrame, TimeLong frameTime)
        {
            var animatable = component.entity.root.GetComponent<AnimatableComponent>();

            var path = animatable.GetPathForAnimationMemberInComponent(component, attribute, "X").ToString();
            var fCurveX = action.GetFCurve(action.targetReferenceKey, path) as FloatCurve;

            path = animatable.GetPathForAnimationMemberInComponent(component, attribute, "Y").ToString();
            var fCurveY = action.GetFCurve(action.targetReferenceKey, path) as FloatCurve;

            path = animatable.GetPathForAnimationMemberInComponent(component, attribute, "Z").ToString();
            var fCurveZ = action.GetFCurve(action.targetReferenceKey, path) as FloatCurve;

            if (fCurveX == null || fCurveY == null || fCurveZ == null) return;

            for (int f = startFrame; f < vector3Curve.keyCount; f++)
            {
                var time = frameTime * f;
                var x = fCurveX.Evaluate(time);
                var y = fCurveY.Evaluate(time);
                var z = fCurveZ.Evaluate(time);
                vector3Curve.SetKey(f, time, new Vector3(x, y, z));
            }
        }

        /// <summary>
        /// Turns the yaw difference between tracker and hips into a smoothed correction. When
        /// correction is off, no valid bone is bound, or confidence is zero, the velocity is zeroed
        /// so no leftover motion carries into later steps.
        /// </summary>
        protected virtual void CalculateTrackerOrientationCorrection(float deltaTime)
        {
            if (!UseOrientationCorrection || trackerBindingBone < 0 || trackerBindingBone >= 69 || TrackerConfidence == 0)
            {
                _trackerOrientationCorrectionVelocity = 0;
                return;
            }

            // Correction runs only while the left hip sensor reports a nonzero raw forward
            // direction.
            if (_smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftHip).GetRawForwardDirection().LengthSquared() > 0 &&
                trackerBindingBone >= 0)
            {
                var hipsRotation = hipsTransform.localRotation;
                var invertedTracker = trackerOrientation.Invert();

                var diff = invertedTracker * hipsRotation;
                // The Y Euler angle of the inverted tracker rotation times the hips rotation is
                // the yaw the correction must still absorb.
                var yTrackerAngle = diff.ToEuler().Y;

                var smoothedTrackerCorrectionOrientation = TrackerOrientationCorrection + yTrackerAngle;
                // The step is scaled by TrackerConfidence, so confidence 0.5 with deltaTime 0.02
                // smooths with a 0.01 step.
                SetSmoothTrackerOrientationCorrection(smoothedTrackerCorrectionOrientation, deltaTime * TrackerConfidence);
            }
        }
    }
}
