/*
 * Links an entity's locomotion to a locomotion engine that is built lazily. The component owns one
 * settings object. The exposed pose, snap-spacing and tracker properties read and write that
 * object, and the component hands the same object to whichever engine it builds. Playback, tracker
 * input, calibration resets and the post-process run (start, each frame, end or interrupt) are
 * forwarded to the engine, after the engine version has been synchronized from the locomotion
 * constraint. Separately, it keeps a leg IK body built from the linked Newton component's humanoid
 * and poses the legs toward foot targets. It also stores snap-spacing height as an animation curve
 * and draws a tracker gizmo.
 */
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers.PostProcess;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Persistence;
using Entities.Synchronization;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Components.Locomotion
{
    using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
    using EntityMathematics;

    [MessagePackObject(false)]
    public class LocomotionComponent : DependableEntityComponent, Pipeline.Passes.IGizmoPassHandler, ISynchronizedMemberPathSegment, IDeserializerHandler
    {
        /// <summary>
        /// Member path of the snap spacing value; ChangeSnapSpacingSetHeight uses it as the curve
        /// path when it reads or writes the animation curve on the action.
        /// </summary>
        public const string SNAPSPACING_PATH = "!.LocomotionComponent.SnapSpacing";
        public const string USE_SNAPSPACING_PATH = "!.LocomotionComponent.UseSnapSpacing";
        /// <summary>
        /// Paths to the isLocked member of the foot analyzer component, reached by walking down the
        /// bone chain from Root to each foot.
        /// </summary>
        public const string FOOTLOCK_PATH_LEFT = "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLocked";
        public const string FOOTLOCK_PATH_RIGHT = "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLocked";
        public const string TRACKER_ORIENTATION_CORRECTION_PATH = "!.LocomotionComponent.trackerOrientationCorrection";

        /// <summary>
        /// Exposed as a property, but IgnoreMember keeps it out of the MessagePack payload.
        /// </summary>
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Use raw locomotion data")]
        [IgnoreMember]
        public bool UseRawLocomotionData { get; set; }

        /// <summary>
        /// The only serialized key on this class, and the link that newtonComponent,
        /// footGaitAnalyzerComponent, the IK body and the live-component lookup all resolve
        /// through.
        /// </summary>
        [Key("newtonComponentReference")]
        public readonly ComponentReference<NewtonComponent> newtonComponentReference = new ComponentReference<NewtonComponent>();

        /// <summary>
        /// Cached engine; the Engine getter fills it on demand, and SetLegacyLocomotionEngine
        /// clears it when the requested engine type no longer matches.
        /// </summary>
        [IgnoreMember] private BaseLocomotionEngine _engine;
        /// <summary>
        /// Shared settings object passed to every engine this component constructs, so property
        /// values survive an engine swap.
        /// </summary>
        [IgnoreMember] private LocomotionSettings _settings = new LocomotionSettings();

        [IgnoreMember] public float LeftLegMaxKneeAngle { get; private set; } = 180f;
        [IgnoreMember] public float RightLegMaxKneeAngle { get; private set; } = 180f;

        [IgnoreMember] internal ToeBendState toeBendState { get; private set; } =
            new ToeBendState(2);

        /// <summary>
        /// Leg IK body, created on the first call to ApplyKinematics or ApplyKinematicOnFoot from
        /// the Newton component's humanoid.
        /// </summary>
        [IgnoreMember] private IKbody _filteredActorKinematic;

        /// <summary>
        /// Selects which engine the Engine getter builds: false builds LocomotionEngine2Five, true
        /// builds LocomotionEngine2Zero.
        /// </summary>
        [IgnoreMember] private bool _useOldEngine = false;

        [IgnoreMember]
        public bool ProcessMonkeyCache = true;


        [IgnoreMember] public NewtonComponent newtonComponent => newtonComponentReference.component;

        [IgnoreMember]
        public BipedGaitContainerComponent footGaitAnalyzerComponent => newtonComponentReference.component.footGaitAnalyzerComponent;

        [IgnoreMember]
        public bool Foot_IK_Filter;

        [IgnoreMember]
        public bool KneePop_Filter;
        
        [IgnoreMember]
        public bool Foot_IK2_Filter => true;

        /// <summary>
        /// Like the animatable properties below, this one stores nothing itself and reads and
        /// writes the shared settings, so the engine sees every change at once.
        /// </summary>
        [IgnoreMember] [EntityTypes.Animation.Attributes.AnimationTarget("BodyPosition", new string[] {"X", "Y", "Z"})]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Body Position")]
        public Vector3 bodyPosition
        {
            get => _settings.bodyPosition;
            private set { _settings.bodyPosition = value; }
        }

        [IgnoreMember] [EntityTypes.Animation.Attributes.AnimationTarget("UseSnapSpacing", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Use Snap Spacing")]
        public bool UseSnapSpacing
        {
            get => _settings.UseSnapSpacing;
            set => _settings.UseSnapSpacing = value;
        }

        [IgnoreMember] [EntityTypes.Animation.Attributes.AnimationTarget("SnapSpacing", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Snap Spacing")]
        public float SnapSpacing
        {
            get => _settings.SnapSpacing;
            set => _settings.SnapSpacing = value;
        }

        [IgnoreMember] [EntityTypes.Animation.Attributes.AnimationTarget("LeftFootIKTargetPosition", new string[] {"X", "Y", "Z"})]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Left Foot IK Target")]
        public Vector3 leftFootIKTargetPosition
        {
            get => _settings.leftFootIKTargetPosition;
            set => _settings.leftFootIKTargetPosition = value;
        }

        [IgnoreMember] [EntityTypes.Animation.Attributes.AnimationTarget("RightFootIKTargetPosition", new string[] {"X", "Y", "Z"})]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Right Foot IK Target")]
        public Vector3 rightFootIKTargetPosition
        {
            get => _settings.rightFootIKTargetPosition;
            set => _settings.rightFootIKTargetPosition = value;
        }

        [IgnoreMember]
        [EntityTypes.Animation.Attributes.AnimationTarget("trackerBindingBone", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Tracker Binding Bone")]
        public int trackerBindingBone
        {
            get => _settings.trackerBindingBone;
            private set => _settings.trackerBindingBone = value;
        }

        [IgnoreMember]
        [EntityTypes.Animation.Attributes.AnimationTarget("trackerPosition", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Tracker Position")]
        public Vector3 trackerPosition
        {
            get => _settings.trackerPosition;
            set => _settings.trackerPosition = value;
        }

        [IgnoreMember]
        [EntityTypes.Animation.Attributes.AnimationTarget("trackerOrientation", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Tracker Orientation")]
        public Quaternion trackerOrientation
        {
            get => _settings.trackerOrientation;
            set => _settings.trackerOrientation = value;
        }

        [IgnoreMember]
        [EntityTypes.Animation.Attributes.AnimationTarget("trackerOrientationCorrection", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Tracker Orientation Correction")]
        public float TrackerOrientationCorrection
        {
            get => _settings.TrackerOrientationCorrection;
            set => _settings.TrackerOrientationCorrection = value;
        }

        [IgnoreMember]
        [EntityTypes.Animation.Attributes.AnimationTarget("trackerConfidence", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Tracker Confidence")]
        public float TrackerConfidence
        {
            get => _settings.TrackerConfidence;
            set => _settings.TrackerConfidence = value;
        }

        [IgnoreMember]
        [EntityTypes.Animation.Attributes.AnimationTarget("trackerLevelConfidence", true)]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Tracker Level Confidence")]
        public float TrackerLevelConfidence
        {
            get => _settings.TrackerLevelConfidence;
            set => _settings.TrackerLevelConfidence = value;
        }

        [IgnoreMember]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Show Tracker")]
        public bool ShowTracker { get; set; }

        /// <summary>
        /// A tracker counts as attached only while the binding bone index is in the range 0 to 68;
        /// a negative index means no binding.
        /// </summary>
        public bool HasTrackerAttached()
        {
            return trackerBindingBone >= 0 && trackerBindingBone < 69;
        }

        /// <summary>
        /// Clamping range and default for the snap-spacing step height. For example, a request of
        /// 0.8 is stored as 0.5, and a request of 0.05 is stored as 0.1.
        /// </summary>
        [IgnoreMember] public const float DEFAULT_SNAPSPACING_STEP_HEIGHT = 0.2f;
        [IgnoreMember] public const float MIN_SNAPSPACING_STEP_HEIGHT = 0.1f;
        [IgnoreMember] public const float MAX_SNAPSPACING_STEP_HEIGHT = 0.5f;

        public LocomotionComponent()
        {
        }

        private const float TRACKER_CONFIDENCE_FOR_GOOD_FRAME = 0.5f;
        private const int MINIMUM_FRAME_GAP_FOR_COIL_DRIFT = 500;
        private const float GAP_FOR_COIL_DRIFT_THRESHOLD = 0.2f;

        /// <summary>
        /// Poses both legs of the IK body so that each foot reaches its target. The IK body is
        /// created here if it does not exist yet.
        /// </summary>
        public void ApplyKinematics(Vector3 leftFootTarget, Vector3 rightFootTarget)
        {
            if (_filteredActorKinematic == null)
                _filteredActorKinematic = new IKbody(newtonComponent.humanoidComponent);

            KinematicStatic.Pose(_filteredActorKinematic.LeftLeg, leftFootTarget);
            KinematicStatic.Pose(_filteredActorKinematic.RightLeg, rightFootTarget);
        }

        /// <summary>
        /// Aims one leg at a target while setting the reach from a bend angle instead of the
        /// target's distance. The direction runs from the leg's upper joint toward the target, and
        /// the length is what TargetDistance gives for the angle. For example, with the upper joint
        /// at (0,1,0), the target at (0,0,0) and a distance of 0.8, the posed point is (0,0.2,0).
        /// </summary>
        public void ApplyKinematicOnFoot(bool right, Vector3 target, float angle, float blend = 1f)
        {
            if (_filteredActorKinematic == null)
                _filteredActorKinematic = new IKbody(newtonComponent.humanoidComponent);

            Limp component = right ? _filteredActorKinematic.RightLeg : _filteredActorKinematic.LeftLeg;

            var directTargetDistance = KinematicStatic.TargetDistance(component, angle);
            var localTransform = component.upper.position;
            // If the target equals the upper joint position, the difference is a zero vector, and
            // Vector3.Normalize of a zero vector yields NaN components.
            var posedTarget = localTransform + Vector3.Normalize(target - localTransform) * directTargetDistance;
            KinematicStatic.Pose(component, posedTarget);
        }

        /// <summary>
        /// Requires the IK body to exist already, since this method does not create it; call
        /// ApplyKinematics or ApplyKinematicOnFoot first. For each leg it computes a twist target
        /// from a direction angle and a reach target from a bend angle, then re-poses the leg with
        /// both.
        /// </summary>
        public void ApplyKneeDirectionNow(TransformComponent parentSpaceTransform, Vector3 leftIKPosition,
            Vector3 rightIKPosition, float leftDirectionAngle, float rightDirectionAngle, float leftBendAngle,
            float rightBendAngle)
        {
            // The IK positions arrive in the parent transform's space and are moved to world space
            // before being compared with the legs' upper joint positions.
            Vector3 leftIKPositionGLobal = parentSpaceTransform.TransformPoint(leftIKPosition);
            Vector3 rightIKPositionGlobal = parentSpaceTransform.TransformPoint(rightIKPosition);

            var localToParentPosLeft = _filteredActorKinematic.LeftLeg.upper.position;
            var localToParentPosRight = _filteredActorKinematic.RightLeg.upper.position;

            // KinematicStatic.TwistTarget returns an offset, so each twist target is anchored at
            // that leg's upper joint.
            var twistTargetLeft =
                localToParentPosLeft + KinematicStatic.TwistTarget(_filteredActorKinematic.LeftLeg,
                    leftIKPositionGLobal, leftDirectionAngle);
            var twistTargetRight =
                localToParentPosRight + KinematicStatic.TwistTarget(_filteredActorKinematic.RightLeg,
                    rightIKPositionGlobal, rightDirectionAngle);

            // Same construction as in ApplyKinematicOnFoot: the direction comes from the IK
            // position, and the length from the bend angle.
            var targetDistance = KinematicStatic.TargetDistance(_filteredActorKinematic.LeftLeg, leftBendAngle);
            var posedTarget = localToParentPosLeft + Vector3.Normalize(leftIKPositionGLobal - localToParentPosLeft) *
                targetDistance;

            var targetDistanceRight = KinematicStatic.TargetDistance(_filteredActorKinematic.RightLeg, rightBendAngle);
            var posedTargetRight = localToParentPosRight +
                                   Vector3.Normalize(rightIKPositionGlobal - localToParentPosRight) *
                                   targetDistanceRight;

            KinematicStatic.RePose(_filteredActorKinematic.LeftLeg, posedTarget, twistTargetLeft, false, true);
            KinematicStatic.RePose(_filteredActorKinematic.RightLeg, posedTargetRight, twistTargetRight, false, true);
        }

        /// <summary>
        /// Engine version 1 selects the legacy engine; any other version selects the newer one.
        /// </summary>
        internal void SyncronizeEngine(LocomotionConstraint locomotionConstraint)
        {
            SetLegacyLocomotionEngine(locomotionConstraint.EngineVersion == 1);
        }

        /// <summary>
        /// Builds the engine on first access, so callers never see null here. The new engine gets
        /// the shared settings and a back-reference to this component.
        /// </summary>
        [IgnoreMember] public BaseLocomotionEngine Engine
        {
            get
            {
                if (_engine == null)
                {
                    if (_useOldEngine == false)
                        _engine = new LocomotionEngine2Five.LocomotionEngine2Five(_settings);
                    else
                        _engine = new LocomotionEngine2Zero.LocomotionEngine2Zero(_settings);

                    _engine.SetLocomotion(this);
                }

                return _engine;
            }
        }

        /// <summary>
        /// Drops the cached engine only when its type does not match the requested flag, so calling
        /// this again with the same value keeps the existing engine and its state.
        /// </summary>
        public void SetLegacyLocomotionEngine(bool legacy)
        {
            _useOldEngine = legacy;
            if (_useOldEngine == false)
            {
                if (_engine is LocomotionEngine2Five.LocomotionEngine2Five == false)
                    _engine = null;
            }
            else
            {
                if (_engine is LocomotionEngine2Zero.LocomotionEngine2Zero == false)
                    _engine = null;
            }
        }

        [IgnoreMember] public override string FriendlyName => "Locomotion";

        public void Initialize(BipedGaitContainerComponent footGaitAnalyzerComponent,
            NewtonComponent newtonComponent,
            Vector3 offset)
        {
            throw new AccessViolationException("who goes here?");
        }

        [EntityTypes.ExposedDetails.Attributes.ExposedMethod]
        public void Reset(Vector3 offset)
        {
            //hard reset on newton bones, otherwise locomotion will lose track of root updates
            newtonComponent.ApplyCalibrationPose();
            // The engine is reset first and then placed at the offset, in that order.
            Engine.Reset();
            Engine.SetPosition(offset);
        }

        /// <summary>
        /// Follows the chain from the Newton component to the paired body capture, then to its
        /// Smartsuit Pro live action, then to the live Newton component. It returns null as soon as
        /// any link is missing or the live action has another type.
        /// </summary>
        internal LocomotionComponent GetLiveLocomotionComponent()
        {
            if (newtonComponent == null)
                return null;

            if (!newtonComponent.TryGetPairedBodyCapture(out var sharedComponent, true, true))
                return null;

            SmartsuitProLiveAction smartsuitLiveAction = sharedComponent?.liveAction as SmartsuitProLiveAction;
            if (smartsuitLiveAction == null)
                return null;

            NewtonComponent newton = smartsuitLiveAction.liveNewtonReference.component;

            if (newton == null)
                return null;

            return newton.locomotionComponent;
        }

        public const string SNAP_SPACING_CHANGE_STEP_HEIGHT = "SnapSpacing_ChangeStepHeight";

        /// <summary>
        /// The suit component is handed to the engine before playback so that this step reads from
        /// it.
        /// </summary>
        public void PlaybackTimeless(SmartsuitProComponent smartsuitProComponent, TimeLong deltaTime)
        {
            Engine.SetSmartsuitProComponent(smartsuitProComponent);
            Engine.PlaybackTimeless(deltaTime);
        }

        /// <summary>
        /// Marked Syncable under SNAP_SPACING_CHANGE_STEP_HEIGHT. The property is clamped to the
        /// 0.1–0.5 range and set even when the action is null; in that case only a warning is
        /// logged and no curve is written.
        /// </summary>
        [Syncable(SNAP_SPACING_CHANGE_STEP_HEIGHT)]
        public void ChangeSnapSpacingSetHeight(float newValue, TimeAction action)
        {
            SnapSpacing = Mathf.Clamp(newValue, MIN_SNAPSPACING_STEP_HEIGHT, MAX_SNAPSPACING_STEP_HEIGHT);

            if (action == null)
            {
                Logger.GetLogger().Warning("ChangeSnapSpacingSetHeight action is null");
                return;
            }

            // An existing curve has its first key updated and is marked dirty. Otherwise a new
            // small float curve is added, holding one key at time zero.
            if (action.TryGetFCurve("*MainTarget*", SNAPSPACING_PATH, out IAnimationCurve curve))
            {
                curve.SetKeyValue(0, newValue);
                curve.SetDirty();
            }
            else
            {
                FloatCurve curveOut = new FloatCurve(0, CurveKeyType.SMALL);
                curveOut.AddKey(TimeLong.zero, newValue);
                action.AddFCurve("*MainTarget*", SNAPSPACING_PATH, curveOut);
            }

            // Requested after either branch, because adding a curve or changing a key can alter
            // the curve set's time range.
            action.fCurves.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Writes the 0.2 default through the same path, so the action also gets the matching curve
        /// key.
        /// </summary>
        public void SetDefaultEnabledSnapSpacingHeight(TimeAction action)
        {
            ChangeSnapSpacingSetHeight(DEFAULT_SNAPSPACING_STEP_HEIGHT, action);
        }

        public void SetTracker(
            EntityTypes.Animation.HumanBodyBone trackerAttachedToBone,
            Vector3 position,
            Quaternion rotation,
            float timeout,
            float confidence,
            float levelConfidence
        )
        {
            // The tracker is always forwarded with this translate flag set to false.
            bool affectiveTranslate = false;

            Engine.SetTracker(trackerAttachedToBone, position, rotation, timeout, confidence, levelConfidence,
                affectiveTranslate);
        }

        public void ResetTracker()
        {
        }

        /// <summary>
        /// These callbacks are only called when actor has been calibrated physically.
        /// There is no other way to accomplish offset calibration without retriggering body changes
        /// and messing with time based playback.
        /// Reset assumes layers are already active.
        /// </summary>
        /// <param name="offset"></param>
        internal void OnAfterCalibration(Vector3 offset, float angleOffset = 0)
        {
            // A tracker confidence above 0.05 overrides the given offset with the tracker position
            // on the ground plane. For example, a tracker at (1.2, 0.3, -0.5) resets the body to
            // (1.2, 0, -0.5). The angle offset is stored after the reset.
            if (TrackerConfidence > 0.05f)
            {
                offset = trackerPosition;
                offset.Y = 0; //lock to zero even when tracked to ground level
            }

            Reset(offset);
            TrackerOrientationCorrection = angleOffset;
        }

        /// <summary>
        /// The path segment is the component's guid; TotalPath joins it to the owning entity's
        /// path.
        /// </summary>
        [IgnoreMember] public string PathSegment => guid.ToString();

        [IgnoreMember]
        public string TotalPath
        {
            get => SerializedPropertyChange.BuildPath(new string[] {entity.TotalPath, PathSegment});
        }

        /// <summary>
        /// After deserialization the engine is reset at the origin, because the engine and its
        /// settings are not serialized.
        /// </summary>
        override public void OnDeserialize()
        {
            base.OnDeserialize();
            Reset(System.Numerics.Vector3.Zero);
        }

        /// <summary>
        /// Delegates to the engine, creating it first if needed.
        /// </summary>
        public SensorBodyModelRuntimeData StoreSimulationState(TimeLong actionLocalTime)
        {
            return Engine?.StoreSimulationState(actionLocalTime);
        }

        [Obsolete("This is handled internally by engine")]
        public void RestoreSimulationState(SensorBodyModelRuntimeData runtimeData, Vector3 offsetPosition)
        {
        }

        /// <summary>
        /// Throws when the action is null or the frame count is zero. postProcessable must be a
        /// LocomotionConstraint, since SyncronizeEngine reads its EngineVersion.
        /// </summary>
        public void OnStartPostProcess(
            int startFrame,
            int totalFrames,
            SensorBodyModelRuntimeData runtimeData,
            TimeAction action,
            Vector3 offset,
            IPostProcessable postProcessable,
            SmartsuitProComponent smartsuitProComponent
        )
        {
            if (action == null || totalFrames == 0)
                throw new ArgumentNullException("[LocomotionComponent] start post processing is triggered on empty action!");

            // The engine version is synchronized first, because that step can replace the engine.
            // The constraint and suit component are then set on the engine that will actually run.
            SyncronizeEngine(postProcessable as LocomotionConstraint);
            Engine.SetLocomotionConstraint(postProcessable);
            Engine.SetSmartsuitProComponent(smartsuitProComponent);
            
            Engine.OnStartPostProcess(startFrame, totalFrames, runtimeData, action, postProcessable);
        }

        /// <summary>
        /// Forwarded each frame between OnStartPostProcess and OnEndPostProcess.
        /// </summary>
        public void OnFrame(TimeLong time, int currentFrame)
        {
            Engine.OnFrame(time, currentFrame);
        }

        /// <summary>
        /// Only the completion flag reaches the engine; the actions and locomotionPost are not used
        /// here.
        /// </summary>
        public void OnEndPostProcess(TimeAction sceneLayerAction, TimeAction postProcessLayerAction, bool isCompleted,
            LocomotionPost locomotionPost)
        {
            Engine.OnEndPostProcess(isCompleted);
        }

        public void OnPostProcessInterrupted()
        {
            Engine.OnPostProcessInterrupted();
        }

        private void PostProcessCompleteOverwriteAnimationKeys(TimeAction sceneLayerAction,
            TimeAction postProcessLayerAction)
        {
            if (sceneLayerAction != null &&
                sceneLayerAction.animatables[0].TryGetTargetEntityComponentWithInterface<LocomotionComponent>(out var sceneLocomotion))
            {
                sceneLocomotion.AssignPostProcessCurvesFromLocomotion(postProcessLayerAction, this, null);
            }
        }

        internal void AssignPostProcessCurvesFromLocomotion(TimeAction postProcessLayerAction,
            LocomotionComponent postProcessLocomotion, LocomotionConstraint locomotionConstraint)
        {
            throw new AccessViolationException();
        }

        /// <summary>
        /// Draws only when the tracker is shown and bound to a bone.
        /// </summary>
        public void OnGizmoDraw(bool entityIsSelected)
        {
            if (ShowTracker && HasTrackerAttached())
            {
                var humanoid = newtonComponent.humanoidComponent;
                var hipsComponent = humanoid?.GetBoneEntity(HumanBodyBone.Hips).transform;

                // The tracker position and orientation are stored relative to the entity, so both
                // are brought into world space with the entity's transform.
                System.Numerics.Vector3 nonGroundedValue = entity.transform.TransformPoint(trackerPosition);
                if (TrackerConfidence >= 0)
                {
                    System.Numerics.Quaternion groundedValue = entity.transform.rotation * trackerOrientation;
                    // Color runs from dark grey at confidence 0 to magenta at confidence 1; a
                    // confidence of 0.5 gives the midpoint.
                    var confidenceColor =
                        EntityTypes.Color.Color.Lerp(EntityTypes.Color.Color.darkgrey, EntityTypes.Color.Color.magenta,
                            TrackerConfidence);

                    // When the hips have a mesh collider, that mesh is drawn at the tracker pose,
                    // along with a 0.2-long ray along the rotated forward (+Z) axis.
                    MeshColliderComponent meshCollider = hipsComponent.entity.GetComponent<MeshColliderComponent>();
                    if (meshCollider != null)
                    {
                        meshCollider.DrawWireMesh(nonGroundedValue, groundedValue, confidenceColor);
                        Entities.Persistence.EntitiesGizmo.DrawRay("tragetFwd", nonGroundedValue,
                            groundedValue.MultiplyWithVector(System.Numerics.Vector3.UnitZ * 0.2f), (System.Numerics.Vector4)confidenceColor);
                    }
                    else
                    {
                        // Without a hips mesh, a sphere is drawn instead, using
                        // MIN_SNAPSPACING_STEP_HEIGHT (0.1) as its size.
                        Entities.Persistence.EntitiesGizmo.DrawSphere("", nonGroundedValue, groundedValue, MIN_SNAPSPACING_STEP_HEIGHT,
                            (System.Numerics.Vector4)confidenceColor);
                    }
                }
                else
                {
                    nonGroundedValue = hipsComponent.position;
                }
            }
        }
    }
}
