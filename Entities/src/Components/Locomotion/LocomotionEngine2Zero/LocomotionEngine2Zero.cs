/*
 * Drives a sensor body model to produce a character's body position and foot IK targets, both live
 * and as a frame-by-frame post-process over an action. Live playback goes through
 * PlaybackTimeless. It fills a reused parameter set with tracker state and its timeout,
 * gait-analyzer foot locks, snap spacing and feature flags, updates the model and copies the
 * results into the synchronized settings. Post-processing runs OnStartPostProcess, then OnFrame
 * once per frame, then OnEndPostProcess. The start prepares 100-per-second cache curves wired as
 * animation layers, each frame fills them, and the end bakes the layers and smooths the baked
 * curves. Tracker fields set by SetTracker feed both paths, and the body model exists only once
 * Reset has created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Entities.Animation;
using Entities.Animation.Actions;
using EntityTypes.Animation.Attributes;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Animation.PropertyAnimatable;
using Entities.Abstractions.Helper;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Synchronization;
using EntityMathematics.Extensions;
using MessagePack;
using Jalvorix.Configuration;
using EntityTypes;
using EntityTypes.Animation;
using ITransform = EntityTypes.ITransform;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace Entities.Components.Locomotion.LocomotionEngine2Zero
{
    /// <summary>
    /// Holds the tracker state, the snap spacing step controls and the post-process caches.
    /// SetLocomotion has to run before anything that touches the humanoid, Newton or gait
    /// components, since those are only reached through fields it assigns.
    /// </summary>
    public class LocomotionEngine2Zero : BaseLocomotionEngine
    {
        /// <summary>
        /// Curve path, on the "*MainTarget*" slot of an action, under which
        /// ChangeSnapSpacingSetHeight stores the step height as a key at time zero.
        /// </summary>
        public const string SNAPSPACING_PATH = "!.LocomotionComponent.SnapSpacing";
        public const string USE_SNAPSPACING_PATH = "!.LocomotionComponent.UseSnapSpacing";

        /// <summary>
        /// ChangeSnapSpacingSetHeight clamps requested step heights into the MIN to MAX range for
        /// SnapSpacing, so 0.05 becomes 0.1 and 0.7 becomes 0.5. SetDefaultEnabledSnapSpacingHeight
        /// requests the default.
        /// </summary>
        public const float DEFAULT_SNAPSPACING_STEP_HEIGHT = 0.2f;
        public const float MIN_SNAPSPACING_STEP_HEIGHT = 0.1f;
        public const float MAX_SNAPSPACING_STEP_HEIGHT = 0.5f;

        /// <summary>
        /// In OnFrame a frame is recorded in _lastGoodTrackerFrame only when a tracker is attached
        /// and its confidence is strictly above this value.
        /// </summary>
        private const float TRACKER_CONFIDENCE_FOR_GOOD_FRAME = 0.5f;
        /// <summary>
        /// Drift correction in OnFrame waits until more than this many frames have passed since the
        /// last good tracker frame; at the cache rate of 100 frames per second that is five
        /// seconds.
        /// </summary>
        private const int MINIMUM_FRAME_GAP_FOR_COIL_DRIFT = 500;
        /// <summary>
        /// Drift is corrected only when the body model's tracker error vector is longer than this
        /// distance.
        /// </summary>
        private const float GAP_FOR_COIL_DRIFT_THRESHOLD = 0.2f;

        /// <summary>
        /// Both are set by SetLocomotion; most members dereference them without null checks.
        /// </summary>
        protected NewtonComponent _newtonComponent;
        protected HumanoidComponent _humanoidComponent;

        /// <summary>
        /// Left foot and right foot IK targets.
        /// </summary>
        protected IKbody _ikBody;

        /// <summary>
        /// Reads through _newtonComponent on each access, so it throws until SetLocomotion has run.
        /// </summary>
        [IgnoreMember] public BipedGaitContainerComponent footGaitAnalyzerComponent => _newtonComponent.footGaitAnalyzerComponent;

        /// <summary>
        /// This SensorBodyModel contains all the required code for doing the SmartsuitPro kinematic.
        /// </summary>
        [IgnoreMember] public SensorBodyModel bodymodel { get; private set; }

        [IgnoreMember]
        [ExposedProperty("Show Orientation Correction Debug")]
        public bool ShowOrientationCorrectionDebug { get; set; }

        [IgnoreMember]
        [ExposedProperty("Use raw locomotion data")]
        public bool UseRawLocomotionData { get; set; } = false;

        [IgnoreMember]
        [ExposedProperty("Use Orientation Correction")]
        public bool UseOrientationCorrection { get; set; } = true; 
        
        /// <summary>
        /// Passed to the body model as TrackerCorrectionValue in both the live and the post-process
        /// parameter sets. Reset sets it back to 0, and PlaybackTimeless calls
        /// CalculateTrackerOrientationCorrection before each model update.
        /// </summary>
        [IgnoreMember] [AnimationTarget("trackerOrientationCorrection", propertyVisible: true)]
        [ExposedProperty("Tracker Orientation Correction")]
        public float TrackerOrientationCorrection
        {
            get;
            internal set;
        }
        
        /// <summary>
        /// Bone index the tracker is bound to. HumanBodyBone.LastBone is the no-tracker value that
        /// ResetTracker restores, and HasTrackerAttached treats it and any out-of-range value as
        /// unattached.
        /// </summary>
        [IgnoreMember]
        [AnimationTarget("trackerBindingBone", propertyVisible: true)]
        [ExposedProperty("Tracker Binding Bone")]
        public int trackerBindingBone { get; private set; } = (int)HumanBodyBone.LastBone;
        
        [IgnoreMember]
        [AnimationTarget("trackerPosition", propertyVisible: true)]
        [ExposedProperty("Tracker Position")]
        public Vector3 trackerPosition { get; private set; } = Vector3.Zero;

        [IgnoreMember]
        [AnimationTarget("trackerOrientation", propertyVisible: true)]
        [ExposedProperty("Tracker Orientation")] 
        public Quaternion trackerOrientation { get; private set; } = Quaternion.Identity;

        /// <summary>
        /// Copied into every body model parameter set. OnFrame also compares it with
        /// TRACKER_CONFIDENCE_FOR_GOOD_FRAME to pick the frames that anchor drift correction.
        /// </summary>
        [IgnoreMember]
        [AnimationTarget("trackerConfidence", propertyVisible: true)]
        [ExposedProperty("Tracker Confidence")]
        public float TrackerConfidence { get; private set; }
        
        [IgnoreMember]
        [AnimationTarget("trackerLevelConfidence", propertyVisible: true)]
        [ExposedProperty("Tracker Level Confidence")]
        public float TrackerLevelConfidence { get; private set; }

        [IgnoreMember]
        [ExposedProperty("Show Tracker", false)]
        public bool ShowTracker { get; set; }

        /// <summary>
        /// Gates the foot IK filter work in InitializeFootIKFilterData and OnFrame. When it is off,
        /// OnFrame caches the raw leg positions instead of filtered, snapped targets.
        /// </summary>
        [IgnoreMember] public bool Foot_IK_Filter = true;
        /// <summary>
        /// Gates the knee pop caches: hip direction and leg twists in OnFrame, and knee angles and
        /// twist smoothing after baking. When it is off, those curves are not allocated.
        /// </summary>
        [IgnoreMember] public bool KneePop_Filter = true;

        /// <summary>
        /// Reused for every live frame: GetLiveBodyModelParam overwrites its fields and returns
        /// this same instance, so a caller that keeps it will see the next frame's values.
        /// </summary>
        [IgnoreMember]
        readonly BodyModelParam _bodyModelParam = new BodyModelParam();

        /// <summary>
        /// A bone index from 0 up to but not including LastBone counts as attached. LastBone
        /// itself, which ResetTracker writes, does not count, and neither does a negative value.
        /// </summary>
        public bool HasTrackerAttached ()
        {
            return trackerBindingBone >= 0 && trackerBindingBone < (int)HumanBodyBone.LastBone;
        }

        public LocomotionEngine2Zero(LocomotionSettings syncronizedSettings) : base(syncronizedSettings)
        {

        }

        /// <summary>
        /// Must run before the other members. The Newton and humanoid fields are assigned and the
        /// IK body is built from the humanoid before the base call.
        /// </summary>
        public override void SetLocomotion(LocomotionComponent locomotion)
        {
            _newtonComponent = locomotion.newtonComponent;
            _humanoidComponent = _newtonComponent.humanoidComponent;
            _ikBody = new IKbody(_humanoidComponent);

            base.SetLocomotion(locomotion);
        }

        /// <summary>
        /// Returns null when no humanoid is set; a missing hips bone entity is not guarded here.
        /// </summary>
        protected override ITransform hipsTransform
        {
            get { return _humanoidComponent?.GetBoneEntity(HumanBodyBone.Hips).transform; }
        }

        /// <summary>
        /// Returns the left upper leg bone's transform. OnFrame reads its position as the
        /// unfiltered left value, and the left foot filter is initialised with it.
        /// </summary>
        TransformComponent leftLegTransform
        {
            get { return _humanoidComponent?.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform; }
        }

        TransformComponent rightLegTransform
        {
            get { return _humanoidComponent?.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform; }
        }

        /// <summary>
        /// Parent of the hips bone. Foot targets are stored in this transform's local space on both
        /// the live and the post-process paths.
        /// </summary>
        ITransform rootTransform
        {
            get { return _humanoidComponent?.GetBoneEntity(HumanBodyBone.Hips).parent.transform; }
        }

        /// <summary>
        /// Replaces the body model with a new one at the origin, dropping any simulation state. It
        /// needs _newtonComponent, so SetLocomotion must have run.
        /// </summary>
        public override void Reset()
        {
            bodymodel = new SensorBodyModel(_newtonComponent, Vector3.Zero);
            TrackerOrientationCorrection = 0;
        }

        /// <summary>
        /// Throws if Reset has not created the body model yet.
        /// </summary>
        public override void SetPosition(Vector3 offset)
        {
            bodymodel.Reset(offset);
        }

        /// <summary>
        /// Live per-frame step, in a fixed order. The tracker orientation correction is computed
        /// first, so the parameter set built next carries this frame's value. The model is then
        /// updated, and its outputs are copied into the synchronized settings.
        /// </summary>
        public override void PlaybackTimeless(TimeLong deltaTime)
        {
            Entities.Entity hips = _humanoidComponent.GetBoneEntity(HumanBodyBone.Hips);
            // Without a hips bone nothing is updated, including the tracker correction and the
            // tracker timeout.
            if (hips == null)
            {
                return;
            }

            // Local root taken from the hips entity already fetched; it shadows the rootTransform
            // property.
            ITransform rootTransform = hips.parent.transform;

            // The same seconds value drives the correction, the tracker timeout and the model's
            // deltaTime.
            float deltaSeconds = deltaTime.GetSeconds();
            CalculateTrackerOrientationCorrection(deltaSeconds);
            bodymodel.Update(_smartsuitProComponent, GetLiveBodyModelParam(deltaSeconds));

            // The body position is copied as the model reports it, while both foot targets are
            // converted from world space into the root's local space.
            _settings.bodyPosition = bodymodel.bodyPosition;
            _settings.leftFootIKTargetPosition = rootTransform.InverseTransformPoint(bodymodel.GetFootIKTarget(SmartsuitMCUSensorType.LeftFoot));
            _settings.rightFootIKTargetPosition = rootTransform.InverseTransformPoint(bodymodel.GetFootIKTarget(SmartsuitMCUSensorType.RightFoot));
        }

        /// <summary>
        /// The clamped value goes to SnapSpacing even when the action is null, but the curve is
        /// only written when an action is given.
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

            // With an existing snap spacing curve only key 0 is rewritten; any later keys are left
            // as they are.
            if (action.TryGetFCurve("*MainTarget*", SNAPSPACING_PATH, out IAnimationCurve fCurve))
            {
                fCurve.SetKeyValue(0, newValue);
                fCurve.SetDirty();
            }
            else
            {
                // Otherwise a new curve sampled at SAMPLE_RATE is added with a single key at time
                // zero.
                FloatCurve curve = new FloatCurve(0, CurveKeyType.SMALL, TimeLong.zero, SAMPLE_RATE, false);
                curve.AddKey(TimeLong.zero, newValue);
                action.AddFCurve("*MainTarget*", SNAPSPACING_PATH, curve);
            }
            // Asks the action's curve set to recompute its time range after a curve was added or
            // changed.
            action.fCurves.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Requests DEFAULT_SNAPSPACING_STEP_HEIGHT (0.2) and writes it into the action's curve
        /// through the same path as any other height.
        /// </summary>
        public void SetDefaultEnabledSnapSpacingHeight(TimeAction action)
        {
            ChangeSnapSpacingSetHeight(LocomotionEngine2Zero.DEFAULT_SNAPSPACING_STEP_HEIGHT, action);
        }

         /// <summary>
         /// Each call restarts the timeout: the elapsed counter is zeroed and timeout becomes the
         /// new limit, which GetLiveBodyModelParam checks. A timeout of 0 or less never expires
         /// there.
         /// </summary>
         public override void SetTracker(HumanBodyBone trackerAttachedToBone, Vector3 position, Quaternion rotation, float timeout, float confidence, float levelConfidence, bool toggle)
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
        /// Returns all tracker fields to their defaults, so HasTrackerAttached becomes false, and
        /// clears both timers and the correction velocity.
        /// </summary>
        protected override void ResetTracker()
        {
            trackerBindingBone = (int)HumanBodyBone.LastBone;
            trackerPosition = Vector3.Zero;
            trackerOrientation = Quaternion.Identity;
            TrackerConfidence = 0;
            TrackerLevelConfidence = 0;
            _trackerBoneTimer = 0;
            _trackerDeltaTime = 0;
            _trackerOrientationCorrectionVelocity = 0f;
        }

        /// <summary>
        /// Timeout limit from SetTracker, and the frame seconds summed since then by
        /// GetLiveBodyModelParam.
        /// </summary>
        [IgnoreMember] private float _trackerBoneTimer;
        [IgnoreMember] private float _trackerDeltaTime;
        /// <summary>
        /// Cleared by ResetTracker together with the other tracker state.
        /// </summary>
        [IgnoreMember] private float _trackerOrientationCorrectionVelocity;

        /// <summary>
        /// Syncable key under which ChangeSnapSpacingSetHeight is registered.
        /// </summary>
        public const string SNAP_SPACING_CHANGE_STEP_HEIGHT = "SnapSpacing_ChangeStepHeight";

        /// <summary>
        /// The timeout is checked before the fields are filled, so a tracker that expires on this
        /// frame already goes out as LastBone with zero confidence. For example, a timeout of 2
        /// with steps of 0.01 s resets the tracker once the sum passes 2, at around the two
        /// hundredth call.
        /// </summary>
        protected override BodyModelParam GetLiveBodyModelParam(float deltaTime)
        {
            // Tracker timeout.
            if (HasTrackerAttached())
            {
                _trackerDeltaTime += deltaTime;
                if (_trackerBoneTimer > 0 && _trackerDeltaTime > _trackerBoneTimer)
                {
                    ResetTracker();
                }
            }

            // Live parameters turn snap locking off, while the post-process set turns it on. Foot
            // locks are read from the gait analyzer at call time.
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
            _bodyModelParam.leftFoot = footGaitAnalyzerComponent.IsLeftFootLocked();
            _bodyModelParam.rightFoot = footGaitAnalyzerComponent.IsRightFootLocked();
            _bodyModelParam.TrackerCorrectionValue = TrackerOrientationCorrection;

            // Setting flag values
            _bodyModelParam.useSoftIK = SettingsManager.Current.GetValue("FeatureFlags.UseLocomotionSoftIK", true);
            // Feature flags are read from the current settings on every call and default to true
            // when unset.
            _bodyModelParam.useMultiSensor = SettingsManager.Current.GetValue("FeatureFlags.UseLocomotionMultiSensor", true);

            return _bodyModelParam;
        }

        /// <summary>
        /// Offset of the Newton component's centre of mass from the hips' world position; it throws
        /// if the hips bone entity is missing.
        /// </summary>
        private Vector3 GetCenterOfMassOffset()
        {
            return _newtonComponent.GetCenterOfMass() - _humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).
                transform.position;
        }

        /// <summary>
        /// Applies the inverse tracker orientation to the hips' local rotation and returns the Y
        /// component of the resulting Euler angles, the heading difference between the tracker and
        /// the hips.
        /// </summary>
        internal float CalculateDiffAngle()
        {
            var bodyRot = hipsTransform.localRotation;
            var diff = trackerOrientation.Invert() * bodyRot;
            return diff.ToEuler().Y;
        }
        
        /// <summary>
        /// Returns null when no body model exists. The action-local time is converted to seconds
        /// for the stored snapshot.
        /// </summary>
        public override SensorBodyModelRuntimeData StoreSimulationState(TimeLong actionLocalTime)
        {
            return bodymodel?.StoreRuntimeState(new Time(actionLocalTime.GetSeconds()));
        }
        /// <summary>
        /// Reset comes first, so the snapshot is restored into a fresh model rather than on top of
        /// leftover state.
        /// </summary>
        protected override void RestoreSimulationState(SensorBodyModelRuntimeData runtimeData)
        {
            Reset();
            bodymodel.RestoreRuntimeState(runtimeData);
        }

        /// <summary>
        /// Prepares a post-process run over totalFrames frames starting at startFrame. Caches and
        /// layers are rebuilt only when the frame count changes. Otherwise they are reused: they
        /// are refilled from the action from startFrame on, and the additive foot curves are
        /// restored from the buffer stored by the previous run.
        /// </summary>
        public override void OnStartPostProcess(int startFrame, int totalFrames, SensorBodyModelRuntimeData runtimeData,
            TimeAction action, IPostProcessable postProcessable)
        {
            // A zero frame count is rejected with the same exception as a null action.
            if (action == null || totalFrames == 0)
            {
                throw new ArgumentNullException($"[LocomotionComponent] start post processing is triggered on empty action!");
            }
            SetLocomotionConstraint(postProcessable);

            // Kept for the reuse branch, which resamples curves and restores buffers from this
            // frame.
            _processingStartFrame = startFrame;
            // A runtime snapshot resumes the model where a previous run stored it; without one the
            // model restarts at the origin.
            if (runtimeData != null)
            {
                RestoreSimulationState(runtimeData);
            }
            else
            {
                Reset();
            }
            
            // Layers are switched off while the caches are rebuilt and refilled, and switched back
            // on at the end.
            _locomotionPost.bodyPositionPost.useLayers = false;
            _locomotionPost.leftFootIKPositionPost.useLayers = false;
            _locomotionPost.rightFootIKPositionPost.useLayers = false;

            // Rebuilt so the IK legs reflect the current humanoid.
            _ikBody = new IKbody(_humanoidComponent);

            // OnFrame measures drift windows from this frame, so each run starts counting at frame
            // 0.
            _lastGoodTrackerFrame = 0;

            // The cached frame count is what decides whether the existing caches can be reused at
            // the right size.
            if (_totalFrames != totalFrames)
            {
                _totalFrames = totalFrames;
                // One key per frame, sampled at SAMPLE_RATE, for the body and for each foot's main
                // and additive layers.
                _cacheBoneBody = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false, 1);
                _cacheBoneLeftLeg = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false, 1);
                _cacheBoneRightLeg = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false, 1);
                _cacheBoneLeftLegAdditive = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false, 1);
                _cacheBoneRightLegAdditive = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false, 1);

                // The body and foot caches become the MAIN layers and the additive foot caches the
                // ADDITIVE layers of the three post-process animatables.
                _locomotionPost.bodyPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneBody);
                InitializeKneePopFilterData(totalFrames);
                _locomotionPost.leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneLeftLeg);
                _locomotionPost.leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.ADDITIVE, true, false, _cacheBoneLeftLegAdditive);
                _locomotionPost.rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneRightLeg);
                _locomotionPost.rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.ADDITIVE, true, false, _cacheBoneRightLegAdditive);

                // One hundredth of a second per frame, matching SAMPLE_RATE; for example, frame
                // 250 sits at time100 * 250, which is 2.5 s.
                var time100 = new TimeLong(1, 100);
                // Fresh caches are filled from the action's existing body and foot target curves,
                // starting at frame 0.
                ResampleFromFCurve(_locomotionComponent, action, nameof(LocomotionSettings.bodyPosition), _cacheBoneBody, 0, time100);
                ResampleFromFCurve(_locomotionComponent, action, nameof(LocomotionSettings.leftFootIKTargetPosition), _cacheBoneLeftLeg, 0, time100);
                ResampleFromFCurve(_locomotionComponent, action, nameof(LocomotionSettings.rightFootIKTargetPosition), _cacheBoneRightLeg, 0, time100);

                // Initialise silly-curves.
                for (int frame = 0; frame < totalFrames; frame++)
                {
                    _cacheBoneLeftLegAdditive.SetKey(frame, time100 * frame, Vector3.Zero);
                    _cacheBoneRightLegAdditive.SetKey(frame, time100 * frame, Vector3.Zero);
                }
                
                // Lock flags are indexed [frame, foot]. They are only allocated here, so the reuse
                // branch keeps the array from the previous run.
                _cacheIsLocked = new bool[totalFrames, NUMBER_OF_FEET];
                InitializeFootIKFilterData(startFrame, totalFrames, runtimeData);
            }
            else
            {
                // Reuse branch: filter data is reinitialised or retrieved at startFrame, and only
                // frames from _processingStartFrame on are resampled from the action.
                InitializeKneePopFilterData(totalFrames);
                InitializeFootIKFilterData(startFrame, totalFrames, runtimeData);

                TimeLong time100 = new TimeLong(1, 100);
                ResampleFromFCurve(_locomotionComponent, action, nameof(LocomotionSettings.bodyPosition), _cacheBoneBody, _processingStartFrame, time100);
                ResampleFromFCurve(_locomotionComponent, action, nameof(LocomotionSettings.leftFootIKTargetPosition), _cacheBoneLeftLeg, _processingStartFrame, time100);
                ResampleFromFCurve(_locomotionComponent, action, nameof(LocomotionSettings.rightFootIKTargetPosition), _cacheBoneRightLeg, _processingStartFrame, time100);
                
                // Initialise silly-curves.
                for (int frame = 0; frame < totalFrames; frame++)
                {
                    _cacheBoneLeftLegAdditive.SetKey(frame, time100 * frame, Vector3.Zero);
                    _cacheBoneRightLegAdditive.SetKey(frame, time100 * frame, Vector3.Zero);
                }
                
                // Past frame 0, the additive curves just zeroed are restored, given the start
                // frame, from the buffer that OnEndPostProcess or OnPostProcessInterrupted stored.
                if (_processingStartFrame > 0)
                {
                    _cacheBoneLeftLegAdditive.RestoreFromBuffer(_processingStartFrame);
                    _cacheBoneRightLegAdditive.RestoreFromBuffer(_processingStartFrame);
                }
            }
            // Layers go back on and the initial post-process is marked done; OnFrame can now be
            // called once per frame.
            _locomotionPost.bodyPositionPost.useLayers = true;
            _locomotionPost.leftFootIKPositionPost.useLayers = true;
            _locomotionPost.rightFootIKPositionPost.useLayers = true;
            _locomotionPost.InitialPostProcessCompleted = true;
        }

        /// <summary>
        /// Allocates the hip direction curve and both leg twist curves when they are missing or
        /// sized for another frame count. Only the hip curve is checked.
        /// </summary>
        void InitializeKneePopFilterData(int totalFrames)
        {
            if (!KneePop_Filter)
                return;

            if (_cacheHipBoneDirection == null || _cacheHipBoneDirection.keyCount != totalFrames)
            {
                _cacheHipBoneDirection = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED, TimeLong.zero, SAMPLE_RATE, false, 1);
                _cacheLeftLegTwist = FloatCurve.Sampled(totalFrames, TimeLong.zero, SAMPLE_RATE);
                _cacheRightLegTwist = FloatCurve.Sampled(totalFrames, TimeLong.zero, SAMPLE_RATE);
            }
        }

        /// <summary>
        /// Builds both foot filters when none exist or the left one is not allocated for
        /// totalFrames. They start from the leg transforms and the snapshot's snap spacing, or 0
        /// without a snapshot. Otherwise both filters pick up their stored runtime data at
        /// startFrame.
        /// </summary>
        void InitializeFootIKFilterData(int startFrame, int totalFrames, SensorBodyModelRuntimeData runtimeData)
        {
            if (!Foot_IK_Filter)
                return;

            if (_foot == null || (!_foot[LEFT_FOOT_IK].IsAllocatedForNumberOfFrames(totalFrames)))
            {
                _foot = new MonkeyFoot[NUMBER_OF_FEET];
                _foot[LEFT_FOOT_IK].Init(leftLegTransform, totalFrames, runtimeData?.param.snapSpacing ?? 0f);
                _foot[RIGHT_FOOT_IK].Init(rightLegTransform, totalFrames, runtimeData?.param.snapSpacing ?? 0f);
                // One initial update per filter after Init, before any frame is processed.
                _foot[LEFT_FOOT_IK].Update(init: true);
                _foot[RIGHT_FOOT_IK].Update(init: true);
            }
            else
            {
                _foot[LEFT_FOOT_IK].RetrieveRuntimeData(startFrame);
                _foot[RIGHT_FOOT_IK].RetrieveRuntimeData(startFrame);
            }
        }

        /// <summary>
        /// One post-process frame, which needs the caches prepared by OnStartPostProcess. It
        /// updates the model with the post-process parameters and caches the body position and both
        /// lock flags. It then either filters the feet, with snap spacing, a hip reach adjustment
        /// and drift correction, or caches the raw leg positions.
        /// </summary>
        public override void OnFrame(TimeLong time, int currentFrame)
        {
            bodymodel.Update(_smartsuitProComponent, GetPostProcessBodyModelParam());
            Vector3 body0 = bodymodel.bodyPosition;
            _cacheBoneBody.SetKey(currentFrame, time, body0);
            _cacheIsLocked[currentFrame, LEFT_FOOT_IK] = footGaitAnalyzerComponent.IsLeftFootLocked();
            _cacheIsLocked[currentFrame, RIGHT_FOOT_IK] = footGaitAnalyzerComponent.IsRightFootLocked();
            // Unfiltered leg positions in root space. They are the cached keys when the foot
            // filter is off, and the reference heights for snap spacing.
            ITransform root = rootTransform;
            Vector3 leftfoot0 = root.InverseTransformPoint(leftLegTransform.position);
            Vector3 rightfoot0 = root.InverseTransformPoint(rightLegTransform.position);

            // Kneepop.
            if (KneePop_Filter)
            {
                // Vector from the hips to the left upper leg in root space. The reach and knee
                // filters add it on the left side and subtract it on the right.
                Vector3 hip = root.InverseTransformVector(_humanoidComponent.leftupperleg.entity.transform.position - (hipsTransform as TransformComponent).position);
                bodymodel.GetLegTwistAngles(out float leftTwist, out float rightTwist);
                _cacheHipBoneDirection.SetKey(currentFrame, time, hip);
                
                // From frame 1 on, each twist is passed with the previous frame's cached twist to
                // ContinuousAngleValue before caching; frame 0 is cached as returned.
                if(currentFrame > 0)
                {
                    float prevLeftTwist = _cacheLeftLegTwist.GetKeyValue(currentFrame - 1);
                    float prevRightTwist = _cacheRightLegTwist.GetKeyValue(currentFrame - 1);
                    KinematicStatic.ContinuousAngleValue(ref prevLeftTwist, ref leftTwist);
                    KinematicStatic.ContinuousAngleValue(ref prevRightTwist, ref rightTwist);
                }
                _cacheLeftLegTwist.SetKey(currentFrame, time, leftTwist);
                _cacheRightLegTwist.SetKey(currentFrame, time, rightTwist);
            }

            if (Foot_IK_Filter)
            {
                // Per foot, the lock flag goes in first, then the pre-update, then the update that
                // yields this frame's filtered target.
                _foot[LEFT_FOOT_IK].LockUpdate(currentFrame, _cacheIsLocked[currentFrame, LEFT_FOOT_IK]);
                _foot[RIGHT_FOOT_IK].LockUpdate(currentFrame, _cacheIsLocked[currentFrame, RIGHT_FOOT_IK]);
                _foot[LEFT_FOOT_IK].PreUpdate(currentFrame);
                _foot[RIGHT_FOOT_IK].PreUpdate(currentFrame);
                Vector3 leftfoot1 = _foot[LEFT_FOOT_IK].Update();
                Vector3 rightfoot1 = _foot[RIGHT_FOOT_IK].Update();

                // Snap spacing.
                if (SnapSpacingParamValue > 0f)
                {
                    // A locked foot's filtered height moves by the whole number of steps nearest
                    // to its gap from the raw height. Example: spacing 0.2, raw Y 0.45 and
                    // filtered Y 0.02 give 0.43 / 0.2 = 2.15, which rounds to 2, so Y becomes
                    // 0.42. Unlocked feet, and a spacing of 0, are left unchanged.
                    if (_cacheIsLocked[currentFrame, LEFT_FOOT_IK])
                        leftfoot1.Y += Mathf.RoundToInt((leftfoot0.Y - leftfoot1.Y) / SnapSpacingParamValue) * SnapSpacingParamValue;
                    if (_cacheIsLocked[currentFrame, RIGHT_FOOT_IK])
                        rightfoot1.Y += Mathf.RoundToInt((rightfoot0.Y - rightfoot1.Y) / SnapSpacingParamValue) * SnapSpacingParamValue;
                }

                // The snapped targets replace this frame's resampled foot keys.
                _cacheBoneLeftLeg.SetKey(currentFrame, time, leftfoot1);
                _cacheBoneRightLeg.SetKey(currentFrame, time, rightfoot1);

                // Each leg reports how far the body must move to reach its target. The body
                // correction takes the average X and Z and the lower Y. For example, (0.02, -0.05,
                // 0) and (0, -0.01, 0.04) give (0.01, -0.05, 0.02). A zero vector adds nothing.
                Vector3 leftReachOffset = KinematicStatic.MoveToReach(_ikBody.LeftLeg, leftfoot1);
                Vector3 rightReachOffset = KinematicStatic.MoveToReach(_ikBody.RightLeg, rightfoot1);

                Vector3 hipbone = new Vector3((leftReachOffset.X + rightReachOffset.X) * 0.5f, Mathf.Min(leftReachOffset.Y, rightReachOffset.Y), (leftReachOffset.Z + rightReachOffset.Z) * 0.5f);
                if (hipbone.LengthSquared() > 0f)
                {
                    _cacheBoneBody.AddKeyValue(currentFrame, hipbone);
                }

                // Lets each filter write into its main and additive foot curves for this frame.
                _foot[LEFT_FOOT_IK].UpdateFootDown(_cacheBoneLeftLeg, _cacheBoneLeftLegAdditive);
                _foot[RIGHT_FOOT_IK].UpdateFootDown(_cacheBoneRightLeg, _cacheBoneRightLegAdditive);

                // Coil drifting.
                if(HasTrackerAttached() && _lastGoodTrackerFrame + MINIMUM_FRAME_GAP_FOR_COIL_DRIFT < currentFrame && bodymodel.TrackerErrorTarget.Magnitude() > GAP_FOR_COIL_DRIFT_THRESHOLD)
                {
                    // Drift is corrected when a tracker is attached, more than
                    // MINIMUM_FRAME_GAP_FOR_COIL_DRIFT frames have passed since the last good
                    // tracker frame, and the error exceeds the threshold. Only the horizontal part
                    // of the error is used. The model and both foot filters are moved by it, and
                    // the frames cached since the last good one receive it gradually.
                    Vector3 driftValue = bodymodel.TrackerErrorTarget;
                    driftValue.Y = 0f;
                    bodymodel.Teleport(driftValue);
                    _foot[LEFT_FOOT_IK].Teleport(driftValue);
                    _foot[RIGHT_FOOT_IK].Teleport(driftValue);
                    DoFootLockedDrift(driftValue, _lastGoodTrackerFrame, currentFrame, _cacheBoneBody, _cacheBoneLeftLeg, _cacheBoneRightLeg, _cacheIsLocked);                 
                }
                else if(TrackerConfidence > TRACKER_CONFIDENCE_FOR_GOOD_FRAME && HasTrackerAttached())
                {
                    // A confident tracker frame becomes the new reference only on frames where no
                    // drift correction ran.
                    _lastGoodTrackerFrame = currentFrame;
                }
            }
            else
            {
                // Without the foot filter, the raw root-space leg positions are cached.
                _cacheBoneLeftLeg.SetKey(currentFrame, time, leftfoot0);
                _cacheBoneRightLeg.SetKey(currentFrame, time, rightfoot0);
            }
        }

        /// <summary>
        /// Finishes a run. It ends edits on the body cache, stores the additive buffers for a later
        /// partial run, and bakes each animatable's layers into BAKED. It then filters the baked
        /// curves in place, in this order: lock smoothing, reach limiting, smoothing, knee pop
        /// caching.
        /// </summary>
        public override void OnEndPostProcess(bool isCompleted)
        {
            _cacheBoneBody.EndChanges();

            _cacheBoneLeftLegAdditive.StoreBuffer();
            _cacheBoneRightLegAdditive.StoreBuffer();

            BakeLayerOptions bakeOptions = new BakeLayerOptions();
            _locomotionPost.bodyPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, bakeOptions);
            _locomotionPost.leftFootIKPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, bakeOptions);
            _locomotionPost.rightFootIKPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, bakeOptions);

            Vector3Curve boneBody = _locomotionPost.bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            Vector3Curve boneLeftLeg = _locomotionPost.leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            Vector3Curve boneRightLeg = _locomotionPost.rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            // Any missing baked curve aborts with an exception naming the Newton component.
            if(boneBody == null || boneLeftLeg == null || boneRightLeg == null)
            {
                throw new Exception("Post process layers was lost for " + _newtonComponent.Name);
            }
            boneBody.SetPath("Body Position");
            boneLeftLeg.SetPath("Left Leg Position");
            boneRightLeg.SetPath("Right Leg Position");
            
            // Lock smoothing runs over the whole curve from frame 0, before the reach filter moves
            // the body.
            PostSmoothLocking(0, boneLeftLeg, boneRightLeg, boneBody, _cacheIsLocked);
            PostIKReachFilter(boneBody, boneLeftLeg, boneRightLeg, _cacheHipBoneDirection);
            // Feet are smoothed with feather 2 and the body more strongly with feather 8, after
            // the reach filter has adjusted the body.
            float feather = 2;
            SmoothFCurveFilter filter = new SmoothFCurveFilter() { feather = (int)feather };
            filter.Filter(boneLeftLeg.values);
            filter.Filter(boneRightLeg.values);
            filter.feather = 8;
            filter.Filter(boneBody.values);

            // Knee angles are computed from the baked curves after this smoothing.
            PostSmoothKneePopFilterCaching();

            AssignPostProcessCurvesFromLocomotion();
        }

        /// <summary>
        /// Stores the additive buffers even when a run stops early, so the next run can restore
        /// them. The null checks cover runs whose caches were never allocated.
        /// </summary>
        public override void OnPostProcessInterrupted()
        {
            _cacheBoneLeftLegAdditive?.StoreBuffer();
            _cacheBoneRightLegAdditive?.StoreBuffer();
        }

        private void CleanUpAfterPostProcessing()
        {
            _cacheBoneBody = null;
            _cacheBoneLeftLeg = null;
            _cacheBoneRightLeg = null;
            _cacheBoneLeftLegAdditive = null;
            _cacheBoneRightLegAdditive = null;
            _locomotionPost.ClearLayers();
            _cacheIsLocked = null;
            _cacheHipBoneDirection = null;
            _cacheLeftLegTwist = null;
            _cacheRightLegTwist = null;
            _cacheLeftKneeAngles = null;
            _cacheRightKneeAngles = null;
            _totalFrames = 0;
            _foot = null;
        }

        /// <summary>
        /// Foot indexes into _foot and into the second dimension of _cacheIsLocked.
        /// </summary>
        private const int LEFT_FOOT_IK = 0;
        private const int RIGHT_FOOT_IK = 1;
        private const int NUMBER_OF_FEET = 2;
        /// <summary>
        /// Frames per second of every cache curve; the post-process deltaTime of 0.01 and time100
        /// both match it.
        /// </summary>
        private const int SAMPLE_RATE = 100;

        /// <summary>
        /// Per-frame caches of the body position and of each foot's main and additive targets; they
        /// are the layer curves attached in OnStartPostProcess.
        /// </summary>
        [IgnoreMember] private Vector3Curve _cacheBoneBody;
        [IgnoreMember] private Vector3Curve _cacheBoneLeftLeg;
        [IgnoreMember] private Vector3Curve _cacheBoneLeftLegAdditive;
        [IgnoreMember] private Vector3Curve _cacheBoneRightLeg;
        [IgnoreMember] private Vector3Curve _cacheBoneRightLegAdditive;
        /// <summary>
        /// Knee pop data: the hips-to-left-upper-leg vector and both leg twists cached per frame,
        /// plus the knee angles derived after baking.
        /// </summary>
        [IgnoreMember] private Vector3Curve _cacheHipBoneDirection;
        [IgnoreMember] private FloatCurve _cacheLeftKneeAngles;
        [IgnoreMember] private FloatCurve _cacheRightKneeAngles;
        [IgnoreMember] private FloatCurve _cacheLeftLegTwist;
        [IgnoreMember] private FloatCurve _cacheRightLegTwist;

        /// <summary>
        /// Lock flag per [frame, foot], read after the run by lock smoothing and by drift
        /// correction.
        /// </summary>
        [IgnoreMember] private bool[,] _cacheIsLocked;

        /// <summary>
        /// One foot filter per foot, indexed by LEFT_FOOT_IK and RIGHT_FOOT_IK; null until
        /// InitializeFootIKFilterData builds it.
        /// </summary>
        [IgnoreMember] private MonkeyFoot[] _foot = null;

        /// <summary>
        /// First frame of the current run, used by the reuse branch of OnStartPostProcess.
        /// </summary>
        [IgnoreMember] private int _processingStartFrame;

        /// <summary>
        /// Last frame whose tracker confidence passed the good-frame threshold; drift correction
        /// spreads its amount over the frames since then.
        /// </summary>
        [IgnoreMember] private int _lastGoodTrackerFrame;

        /// <summary>
        /// Writes body, foot and lock values for one frame straight into the caches, bypassing the
        /// body model. The caches must be allocated and currentFrame must be below their frame
        /// count.
        /// </summary>
        internal void CacheKey(int currentFrame, TimeLong time, Vector3 hip, Vector3 leftfoot,
            Vector3 rightfoot, bool leftlock, bool rightlock)
        {
            _cacheBoneLeftLeg.SetKey(currentFrame, time, leftfoot);
            _cacheBoneRightLeg.SetKey(currentFrame, time, rightfoot);
            _cacheBoneBody.SetKey(currentFrame, time, hip);
            _cacheIsLocked[currentFrame, LEFT_FOOT_IK] = leftlock;
            _cacheIsLocked[currentFrame, RIGHT_FOOT_IK] = rightlock;
        }

        void PostProcessCompleteOverwriteAnimationKeys(TimeAction sceneLayerAction, TimeAction postProcessLayerAction)
        {
            if (sceneLayerAction != null)
            {
                sceneLayerAction.animatables[0].TryGetTargetEntityComponentWithInterface(out LocomotionComponent locomotionComp);
            }
        }

        void AssignPostProcessCurvesFromLocomotion()
        {
        }

        /// <summary>
        /// The bone moves to the lock position before the step arrives, it sort of phases through the floor. Smooth it back in the last frame before the lock.
        /// </summary>
        static void PostSmoothLocking(int startFrame,
            Vector3Curve boneLeftLeg,
            Vector3Curve boneRightLeg,
            Vector3Curve boneBody,
            bool[,] cacheIsLocked,
            bool postSmooth = true)
        {
            // With postSmooth false nothing is changed.
            if (!postSmooth)
                return;
            for (int i = 0; i < NUMBER_OF_FEET; i++)
            {
                Vector3Curve bone = i == LEFT_FOOT_IK ? boneLeftLeg : boneRightLeg;
                int boneKeyCount = bone.keyCount;
                // A foot is skipped when its curve has fewer than two keys or its key count
                // differs from the lock array's frame count.
                int endOfIterationFrame = boneKeyCount - 2;
                if (boneKeyCount < 2 || boneKeyCount != cacheIsLocked.GetLength(0))
                    continue;
                // Walks backward from the last frame, with prevFrameLock holding the later frame's
                // state. An unlocked frame followed by a locked one sets the blend end to that
                // first locked frame. A locked frame followed by an unlocked one makes it the
                // blend start, the last frame of the earlier lock.
                bool prevFrameLock = cacheIsLocked[boneKeyCount - 1, i];
                for (int currentFrame = boneKeyCount - 1; currentFrame > startFrame; currentFrame--)
                {
                    bool locked = cacheIsLocked[currentFrame, i];
                    if (!locked && prevFrameLock) // From locked to unlocked this frame.
                    {
                        endOfIterationFrame = Math.Min(currentFrame + 1, boneKeyCount - 2);
                    }
                    if (locked && !prevFrameLock) // Last unlocked frame.
                    {
                        int frameStart = currentFrame;
                        // The leg's final step into the lock, the key before the blend end minus
                        // the key at it, is added back in growing fractions over the gap. Example:
                        // start 10 and end 14 give weights 0, 0.25, 0.5 and 0.75 for frames 10 to
                        // 13.
                        Vector3 pos0 = bone.GetKeyValue(endOfIterationFrame - 1);
                        Vector3 pos1 = bone.GetKeyValue(endOfIterationFrame);
                        Vector3 diffLeg = pos0 - pos1;

                        // The body uses the step one frame later, and its offsets are shifted one
                        // frame too; its last key is never touched.
                        Vector3 boneBodyPos0 = boneBody.GetKeyValue(endOfIterationFrame);
                        Vector3 boneBodyPos1 = boneBody.GetKeyValue(endOfIterationFrame + 1);
                        Vector3 diffBody = boneBodyPos0 - boneBodyPos1;
                        for (int j = frameStart; j < endOfIterationFrame; j++)
                        {
                            float lr = Mathf.InverseLerp(frameStart, endOfIterationFrame, j);
                            bone.AddKeyValue(j, -diffLeg * lr);
                            if(j+1 < boneKeyCount - 1)
                            {
                                boneBody.AddKeyValue(j + 1, -diffBody * lr);
                            }
                        }
                    }
                    prevFrameLock = locked;
                }
            }
        }

        void DoDrift(Vector3 amount, int framestart, int frameend, Vector3Curve curve)
        {
            int total = frameend - framestart;
            int startIteration = Mathf.Max(framestart, 0);
            int endIteration = Mathf.Min(frameend + 1, curve.keyCount);
            for (int x = startIteration; x < endIteration; x++)
            {
                float lr = 1.0f / total * (x - framestart);
                Vector3 drift = amount * lr;
                curve.AddKeyValue(x, drift);
            }
        }

        /// <summary>
        /// Spreads a drift amount over frames framestart to frameend so that feet do not slide
        /// during a lock. Lock transitions are collected per foot, each lock span gets one weight
        /// taken at its midpoint, and a final key of 1 sits at the end. Each foot gets its own
        /// weight times the amount, and the body gets the mean of the two feet.
        /// </summary>
        void DoFootLockedDrift(Vector3 amount, int framestart, int frameend, Vector3Curve body, Vector3Curve leftfoot, Vector3Curve rightfoot, bool[,] footlocked)
        {
            int total = frameend - framestart;
            int startIteration = Mathf.Max(framestart, 0);
            int endIteration = Mathf.Min(frameend + 1, body.keyCount);
            List<int> leftlocks = new List<int>();
            List<int> rightlocks = new List<int>();
            // Frame framestart counts as a transition when the foot is already locked there, so
            // the entries pair up as lock start and lock end.
            bool lastLeftLock = footlocked[startIteration, 0];
            bool lastRightLock = footlocked[startIteration, 1];
            if (lastLeftLock)
            {
                leftlocks.Add(startIteration);
            }
            if (lastRightLock)
            {
                rightlocks.Add(startIteration);
            }
            for (int x = startIteration + 1; x < endIteration; x++)
            {
                if (footlocked[x, 0] != lastLeftLock)
                {
                    lastLeftLock = !lastLeftLock;
                    leftlocks.Add(x);
                }
                if (footlocked[x, 1] != lastRightLock)
                {
                    lastRightLock = !lastRightLock;
                    rightlocks.Add(x);
                }
            }

            FloatCurve leftlerp = new FloatCurve(rightlocks.Count, CurveKeyType.SMALL, allocateOnlyCapacity: true, resizeAlignment: 4);
            // Each pair of entries gives a lock span one weight at both ends. Example: framestart
            // 0, frameend 600, lock from 100 to 200: the midpoint 150 (integer division) gives a
            // weight of 0.25. A lock still open at the end leaves an unpaired entry that gets no
            // key.
            for (int x = 1; x < leftlocks.Count; x += 2)
            {
                long frameA = leftlocks[x - 1];
                long frameB = leftlocks[x];
                float quatFrameTime = (frameA + frameB) / 2;
                float lerpvalue = 1.0f / total * (quatFrameTime - framestart);
                leftlerp.AddKey(new TimeLong(frameA), lerpvalue);
                leftlerp.AddKey(new TimeLong(frameB), lerpvalue);
            }
            // The full amount applies at the end of the range.
            leftlerp.AddKey(new TimeLong(endIteration), 1);
            FloatCurve rightlerp = new FloatCurve(rightlocks.Count, CurveKeyType.SMALL, allocateOnlyCapacity: true, resizeAlignment: 4);
            for (int x = 1; x < rightlocks.Count; x += 2)
            {
                long frameA = rightlocks[x - 1];
                long frameB = rightlocks[x];
                float quatFrameTime = (frameA + frameB) / 2;
                float lerpvalue = 1.0f / total * (quatFrameTime - framestart);
                rightlerp.AddKey(new TimeLong(frameA), lerpvalue);
                rightlerp.AddKey(new TimeLong(frameB), lerpvalue);
            }
            rightlerp.AddKey(new TimeLong(endIteration), 1);
            // Each frame takes the weights evaluated from both lerp curves.
            for (int x = startIteration; x < endIteration; x++)
            {
                float lrleft = leftlerp.Evaluate(new TimeLong(x));
                float lrright = rightlerp.Evaluate(new TimeLong(x));
                body.AddKeyValue(x, (lrleft + lrright) * amount / 2);
                leftfoot.AddKeyValue(x, lrleft * amount);
                rightfoot.AddKeyValue(x, lrright * amount);
            }
        }

        /// <summary>
        /// Per frame, pulls the baked body position toward whichever leg target is out of reach.
        /// Hip points are the body plus the hip vector for the left leg and minus it for the right.
        /// Up to 10 passes alternate between the legs, starting with the right.
        /// </summary>
        void PostIKReachFilter(
            Vector3Curve boneBody,
            Vector3Curve boneLeftLeg,
            Vector3Curve boneRightLeg,
            Vector3Curve hipDirection
            )
        {
            // Reach is the sum of the two segment lengths; squared lengths are compared to avoid
            // square roots.
            LegSegmentLengths(out float upperLegLength, out float lowerLegLength);

            // Upper and Lower.
            float sum = upperLegLength + lowerLegLength;
            float sumSquared = sum * sum;
            // Without hip direction data, as when knee pop caching is off, the filter does
            // nothing.
            if (hipDirection == null)
                return;

            // All four curves must have one key per frame; any mismatch throws.
            if (boneBody.keyCount != hipDirection.keyCount ||
                boneBody.keyCount != boneLeftLeg.keyCount ||
                boneBody.keyCount != boneRightLeg.keyCount)
                throw new InvalidOperationException(string.Format("Key Count out of sync {0}/{1}/{2}/{3}", boneBody.keyCount, hipDirection.keyCount, boneLeftLeg.keyCount, boneRightLeg.keyCount));

            Vector3 bodypos = Vector3.Zero;
            Vector3 hip = Vector3.Zero;
            Vector3 left = Vector3.Zero;
            Vector3 right = Vector3.Zero;
            Vector3 pointA = Vector3.Zero;
            Vector3 pointB = Vector3.Zero;

            // Vector3 is a struct, so the array holds copies; it is refilled after every change to
            // pointA and pointB.
            Vector3[] points = { pointA, pointB };

            for (int x = 0; x < boneBody.keyCount; x++)
            {
                boneBody.GetKeyValue(ref bodypos, x, false);
                hipDirection.GetKeyValue(ref hip, x, false);
                boneLeftLeg.GetKeyValue(ref left, x, false);
                boneRightLeg.GetKeyValue(ref right, x, false);

                // One per leg.
                pointA.X = left.X - bodypos.X - hip.X;
                pointA.Y = left.Y - bodypos.Y - hip.Y;
                pointA.Z = left.Z - bodypos.Z - hip.Z;

                pointB.X = right.X - bodypos.X + hip.X;
                pointB.Y = right.Y - bodypos.Y + hip.Y;
                pointB.Z = right.Z - bodypos.Z + hip.Z;

                points[0] = pointA;
                points[1] = pointB;
                int usedPoint = 0;

                for (int y = 0; y < 10; y++)
                {
                    usedPoint = (usedPoint + 1) % 2;
                    int idx = (usedPoint + 1) % 2;
                    var pt = points[usedPoint];
                    var pair = points[idx];

                    // Our target is beyond our reach. Adjust hip target to be closer to the body direction.
                    if (pt.LengthSquared() > sumSquared)
                    {
                        // The overshoot moves the body toward the target. Example: a reach of 0.9
                        // and a point 1.0 away move the body 0.1 along that direction, leaving
                        // that leg exactly at reach before both points are recomputed.
                        float amount = (float)Math.Sqrt(pt.LengthSquared()) - sum;

                        // Normal points to the target.
                        Vector3 normal = Vector3.Normalize(points[usedPoint]);
                        Vector3 mod = (normal * amount);

                        bodypos += mod;

                        pointA.X = left.X - bodypos.X - hip.X;
                        pointA.Y = left.Y - bodypos.Y - hip.Y;
                        pointA.Z = left.Z - bodypos.Z - hip.Z;

                        pointB.X = right.X - bodypos.X + hip.X;
                        pointB.Y = right.Y - bodypos.Y + hip.Y;
                        pointB.Z = right.Z - bodypos.Z + hip.Z;

                        points[0] = pointA;
                        points[1] = pointB;
                    }
                    else if (pair.LengthSquared() < sumSquared)
                    {
                        // Both this leg and the other are in reach, so the frame is done; if only
                        // this one is, the next pass checks the other leg.
                        break;
                    }
                }
                // Only the body key is rewritten; the foot targets stay as they are.
                boneBody.SetKeyValue(x, ref bodypos);
            }
        }

        /// <summary>
        /// Upper and lower leg length.
        /// </summary>
        private void LegSegmentLengths(out float upperLegLength, out float lowerLegLength)
        {
            // Lengths come from the current pose of the left leg and are used for both legs.
            Vector3 leftUpperLeg = _humanoidComponent.leftupperleg.entity.transform.position;
            Vector3 leftLowerLeg = _humanoidComponent.leftlowerleg.entity.transform.position;
            Vector3 leftFoot = _humanoidComponent.leftfoot.entity.transform.position;
            upperLegLength = (leftLowerLeg - leftUpperLeg).Length();
            lowerLegLength = (leftFoot - leftLowerLeg).Length();
        }

        /// <summary>
        /// Computes per-frame knee angles from the baked curves. For each side, the distance from
        /// its hip point to its foot target, with the two segment lengths, goes through
        /// TrianglesFromLengths, and the X component is kept. Knee angles are then smoothed with
        /// feather 2 and the cached leg twists with feather 8.
        /// </summary>
        void PostSmoothKneePopFilterCaching()
        {
            if (!KneePop_Filter)
                return;

            Vector3Curve boneBody = _locomotionPost.bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            Vector3Curve boneLeftLeg = _locomotionPost.leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            Vector3Curve boneRightLeg = _locomotionPost.rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);

            // Skipped when knee pop data was not cached or baking produced no curves.
            if (_cacheHipBoneDirection == null)
                return;
            if (boneBody == null || boneLeftLeg == null || boneRightLeg == null)
                return;

            LegSegmentLengths(out float upperLegLength, out float lowerLegLength);
            // Allocated with the cached frame count, while the loop below runs over the baked
            // body's key count.
            _cacheLeftKneeAngles = FloatCurve.Sampled(_totalFrames, TimeLong.zero, SAMPLE_RATE);
            _cacheRightKneeAngles = FloatCurve.Sampled(_totalFrames, TimeLong.zero, SAMPLE_RATE);
            for (int i = 0; i < NUMBER_OF_FEET; i++)
            {
                FloatCurve angleCurve = i == LEFT_FOOT_IK ? _cacheLeftKneeAngles : _cacheRightKneeAngles;
                Vector3Curve bone = i == LEFT_FOOT_IK ? boneLeftLeg : boneRightLeg;
                // The hip vector points to the left upper leg, so the right side uses it negated.
                float mirror = i == LEFT_FOOT_IK ? 1 : -1;
                for (int currentFrame = 0; currentFrame < boneBody.keyCount; currentFrame++)
                {
                    TimeLong frameTime = boneBody.GetKeyTime(currentFrame);
                    Vector3 body = boneBody.GetKeyValue(currentFrame);
                    Vector3 hip = _cacheHipBoneDirection.GetKeyValue(currentFrame);
                    Vector3 hipOnBody = body + (hip * mirror);
                    float currentFrameKneeAngle = KinematicStatic.TrianglesFromLengths((bone.GetKeyValue(currentFrame) - hipOnBody).Length(), upperLegLength, lowerLegLength).X;
                    angleCurve.SetKey(currentFrame, frameTime, currentFrameKneeAngle);
                }
            }
            SmoothFCurveFilter filter = new SmoothFCurveFilter() { feather = 2 };
            filter.Filter(_cacheLeftKneeAngles);
            filter.Filter(_cacheRightKneeAngles);
            filter.feather = 8;
            filter.Filter(_cacheLeftLegTwist);
            filter.Filter(_cacheRightLegTwist);
        }

        /// <summary>
        /// A fresh parameter set for each post-process frame. Unlike the live set, snap locking and
        /// applyKinematic are on, and deltaTime is fixed at 0.01 s to match SAMPLE_RATE.
        /// </summary>
        private BodyModelParam GetPostProcessBodyModelParam()
        {
            return new BodyModelParam
            {
                cogOffset = GetCenterOfMassOffset(),
                snapLocking = true,
                trackerAttachedToBone = (HumanBodyBone) trackerBindingBone,
                trackerBonePosition = trackerPosition,
                trackerBoneRotation = trackerOrientation,
                TrackerConfidence = TrackerConfidence,
                TrackerCorrectionValue = TrackerOrientationCorrection,
                TrackerLevelConfidence = TrackerLevelConfidence,
                useKeys = true,
                applyKinematic = true,
                snapSpacing = SnapSpacingParamValue,
                deltaTime = 0.01f,
                leftFoot = footGaitAnalyzerComponent.IsLeftFootLocked(),
                rightFoot = footGaitAnalyzerComponent.IsRightFootLocked(),
                useSoftIK = SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionSoftIK", true),
                useMultiSensor = SettingsManager.Current.GetValue<bool>("FeatureFlags.UseLocomotionMultiSensor", true)
            };
        }

        /// <summary>
        /// Lock state and centre of mass come straight from the Newton component and its gait
        /// analyzer.
        /// </summary>
        protected override bool LeftFootLocked()
        {
            return _newtonComponent.footGaitAnalyzerComponent.IsLeftFootLocked();
        }

        protected override bool RightFootLocked()
        {
            return _newtonComponent.footGaitAnalyzerComponent.IsRightFootLocked();
        }

        protected override Vector3 GetCenterOfMass()
        {
            return _newtonComponent.GetCenterOfMass();
        }
    }
}
