/*
 * Drives a smartglove live device: it prepares recording caches, keys calibration values into
 * actions, and wires a smartgloves constraint between the glove and a newton component when
 * pairing. On each live frame it checks CoilPro availability and raises an event when that
 * changes. Unless it is in the background, it then computes a smoothed position trust for the
 * glove's arm sensor from the sensor's distance and EMF residual. It also aligns the IMU hand to
 * the coil hand after a calibration or when the residual is low. The trust fields carry state from
 * frame to frame and are reset while the arm is offline or its flip is undecided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using static Entities.Events.LiveInputEvents;
using Entities.Exceptions;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using EntityTypes;
using MessagePack;
using Serilog;
using Mathf = EntityMathematics.Mathf;

namespace Entities.Animation.Actions.LiveActions
{
    /// <summary>
    /// Members marked IgnoreMember are not serialized, so the trust buffers and one-shot flags
    /// start at their defaults after deserialization.
    /// </summary>
    [MessagePackObject]
    public class SmartgloveLiveAction : BaseLiveAction, ISmartgloveInputDevice,
        IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// Raised only by CheckCoilProStatus, and only when availability differs from the cached
        /// IsCoilProAvailable.
        /// </summary>
        public event EventHandler<SmartglovesCoilProAvailableEventArg> OnCoilProAvailableStateChanged;

        /// <summary>
        /// Distance bounds for trust: InverseLerp(4.8, 2.4, length) yields 0 at 4.8 and 1 at 2.4,
        /// so closer positions are trusted more.
        /// </summary>
        private const float TRUST_DISTANCE_MIN = 2.4f;
        private const float TRUST_DISTANCE_MAX = 4.8f;
        /// <summary>
        /// Minimum movement of the arm since the last resample before trust is recomputed.
        /// </summary>
        private const float TRUST_STEP_BEFORE_RESAMPLE = 0.02f;
        /// <summary>
        /// Squared so the check can use Vector3.DistanceSquared and skip a square root.
        /// </summary>
        private const float TRUST_STEP_BEFORE_RESAMPLE_SQUARED = TRUST_STEP_BEFORE_RESAMPLE * TRUST_STEP_BEFORE_RESAMPLE;

        [IgnoreMember] internal NewtonComponent _newtonComponent;
        [IgnoreMember] internal Helper.HumanoidPoseProcessor _humanoidPoseProcessor;
        /// <summary>
        /// Smoothed trust that is written to the arm sensor's Position_Trust every frame.
        /// </summary>
        [IgnoreMember] private float _position_trust_buffer;
        /// <summary>
        /// Target that the smoothed trust moves toward; it is recomputed only on a resample and
        /// forced to 0 while the EMF is saturated.
        /// </summary>
        [IgnoreMember] private float _position_Trust_buffer_target;
        /// <summary>
        /// Velocity state for SmoothDampLerp, passed by ref so the smoothing continues across
        /// frames.
        /// </summary>
        [IgnoreMember] private float _position_Trust_buffer_velocity;
        /// <summary>
        /// Residual at the last resample; a rise of more than 1 above it triggers a new resample.
        /// </summary>
        [IgnoreMember] private float _emf_residual_buffer;
        /// <summary>
        /// Arm position at the last resample; it is compared against the current position to detect
        /// movement.
        /// </summary>
        [IgnoreMember] private Vector3 _position_previous;

        /// <summary>
        /// Set once the CoilPro constraint has been switched to local hand orientation, so the
        /// switch happens only once.
        /// </summary>
        [IgnoreMember] private bool _enabledUseLocalHand;

        /// <summary>
        /// Cached so that CheckCoilProStatus can detect a change between frames.
        /// </summary>
        [IgnoreMember] public bool IsCoilProAvailable { get; private set; }

        /// <summary>
        /// Set by AfterCalibration and cleared after the next IMU-to-coil hand alignment.
        /// </summary>
        [IgnoreMember] private bool _justCalibrated;

        public SmartgloveLiveAction(string name, string deviceID) : base(name, deviceID, JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID, null) { }

        public void OnBeforeSerialize() { }

        /// <summary>
        /// A ProductID of 0 is treated as unset and is replaced with the smartglove plugin id.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if (ProductID == 0)
            {
                ProductID = JalvorixCaptureTools.InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID;
            }
        }

        [IgnoreMember]
        public override bool HasDirectDataAssignment => true;


        /// <summary>
        /// Returns without doing anything if the live target has no entity. Otherwise it creates
        /// the recording action and adds a "Smartglove" reference with no animatable. It then
        /// builds a sensor-hub frame cache and asks it to prepare curves from the target entity's
        /// animatable and smartgloves components; the success result is ignored.
        /// </summary>
        protected override void PrepareRecordingFrameCacheInternal()
        {
            if (liveTargetReference.component?.entity == null)
            {
                return;
            }

            CreateRecordingAction();
            recordingAction.AddReference("Smartglove", null);
            recordingFrameCache =
                new LiveFrameCache.SensorHubFrameCache<JalvorixCaptureTools.SensorHub.Smartglove.
                    SmartgloveFrameToWorldUpdater, SmartglovesComponent>();
            var options =
                new LiveFrameCache.AddCurveToActionOptions
                {
                    animatableComponent =
                        liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
                    liveAction = this,
                    recordingAction = recordingAction,
                    component =
                        liveTargetReference.component.entity.GetComponent<SmartglovesComponent>(),
                };
            recordingFrameCache.TryPrepareRecordingCurvesCache(options);
        }



        /// <summary>
        /// Clears and re-keys the hand width and, for every MCU sensor, its calibration offset,
        /// position offset and raw forward direction, all under liveTargetReferenceKey.
        /// bundledCommands may be null, as StartRecording passes. Finally it flags the calibration
        /// so the next live frame realigns the hands.
        /// </summary>
        public void AddCalibrationKeys(TimeAction targetAction, SmartglovesComponent smartgloves,
            List<object> bundledCommands
        )
        {
            targetAction.ClearAndKeyProperty(smartgloves.HandWidth, smartgloves,
                liveTargetReferenceKey, nameof(smartgloves.HandWidth),
                bundledCommands);
            foreach (var mcuSensorComponent in smartgloves.GetAllMCUComponents())
            {
                targetAction.ClearAndKeyProperty(
                    mcuSensorComponent.calibrationOffset, mcuSensorComponent,
                    liveTargetReferenceKey,
                    nameof(mcuSensorComponent.calibrationOffset), bundledCommands);
                targetAction.ClearAndKeyProperty(
                    mcuSensorComponent.positionOffset, mcuSensorComponent,
                    liveTargetReferenceKey,
                    nameof(mcuSensorComponent.positionOffset), bundledCommands);
                // The key name is a literal because the value comes from a method call, not a
                // member that nameof could name.
                targetAction.ClearAndKeyProperty(
                    mcuSensorComponent.GetRawForwardDirection(), mcuSensorComponent,
                    liveTargetReferenceKey,
                    "forwardDirection", bundledCommands);
            }

            AfterCalibration();
        }

        [IgnoreMember]
        public bool IsRight => GetLiveInputComponent<SmartglovesComponent>()?.IsRight ?? false;

        public override void Dispose() { }

        /// <summary>
        /// After the base restore, seeds IsCoilProAvailable without raising the event, so the first
        /// frame's check fires only on a real change.
        /// </summary>
        public override void Deserialize(Persistence.IWorld.IWorldOfEntities world)
        {
            base.Deserialize(world);
            InitializeCoilProAvailability(GetLiveInputComponent<SmartglovesComponent>());
        }

        /// <summary>
        /// Adds a new SmartglovesConstraint. When bundledCommands is given, it records the
        /// constraints container path with "#Add", followed by an array holding the constraint.
        /// </summary>
        public override void InitializeConstraints(string animatableKey,
            BaseLiveInputComponent liveInputComponent, List<object> bundledCommands
        )
        {
            var constraint = new SmartglovesConstraint();
            var settings = Jalvorix.Configuration.SettingsManager.Current;
            // The feature flag defaults to true when the setting is absent, which makes the
            // constraint apply in the layer immediately.
            if (settings.GetValue("FeatureFlags.AllowCoilProTreadmill", true))
            {
                constraint.ApplyInLayerImmediately = true;
            }

            AddConstraint(constraint);

            if (bundledCommands != null)
            {
                bundledCommands.Add(
                    Entities.ExposedDetails.ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints", "containers") +
                    "#Add");
                bundledCommands.Add(new[] { constraint });
            }
        }

        /// <summary>
        /// Requires a SmartglovesConstraint added earlier, for example by InitializeConstraints,
        /// and throws PairInputDeviceException otherwise. It points constrainedComponent at the
        /// main target's newton component and smartgloveSource at the glove component under
        /// animatableKey, through bundled sets and then directly through SetPath. A reference for
        /// animatableKey is added only if one is not already present.
        /// </summary>
        public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2,
            BaseClip clip, BaseLiveInputComponent liveInputComponent, NewtonComponent newtonComponent,
            List<object> bundledCommands
        )
        {
            var constraint =
                FindConstraint(x => x is SmartglovesConstraint) as SmartglovesConstraint;
            // The glove's own AnimatableComponent, used to build the path of the live input
            // component relative to it.
            var smartglove = liveInputComponent.entity.GetComponent<AnimatableComponent>();
            if (constraint == null)
            {
                throw new PairInputDeviceException(
                    "Live Action constraints are not ready for pairing");
            }

            var layer = clip.GetFirstLayerUsingAction(this);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                nameof(constraint.constrainedComponent), nameof(constraint.constrainedComponent.animatableKey),
                MAIN_TARGET_REFERENCE_KEY, bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                nameof(constraint.constrainedComponent), nameof(constraint.constrainedComponent.componentPath),
                newtonComponent.animatableComponent.GetPathForComponent(newtonComponent), bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                nameof(constraint.smartgloveSource), nameof(constraint.smartgloveSource.animatableKey), animatableKey,
                bundledCommands);
            BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, this, constraint,
                nameof(constraint.smartgloveSource), nameof(constraint.smartgloveSource.componentPath),
                smartglove.GetPathForComponent(liveInputComponent), bundledCommands);

            if (FindReference(animatableKey) == null)
            {
                var key = AddReference(animatableKey, smartglove);
                bundledCommands.Add(
                    Entities.ExposedDetails.ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") +
                    "#Add");
                bundledCommands.Add(new[] { key });
            }

            constraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY,
                newtonComponent.animatableComponent.GetPathForComponent(newtonComponent));
            constraint.smartgloveSource.SetPath(animatableKey,
                smartglove.GetPathForComponent(liveInputComponent));
        }

        /// <summary>
        /// Returns false if the base refuses to start. Otherwise, when a recording action exists
        /// and the target has smartgloves, it keys the current calibration into the recording
        /// action with no command bundle.
        /// </summary>
        public override bool StartRecording(TimeLong timeStamp)
        {
            if (!base.StartRecording(timeStamp))
            {
                return false;
            }

            if (recordingAction != null)
            {
                var smartgloves = liveTargetReference.component.entity
                    .GetComponent<SmartglovesComponent>();
                if (smartgloves != null)
                {
                    AddCalibrationKeys(recordingAction, smartgloves,
                        null);
                }
            }

            return true;
        }

        /// <summary>
        /// After the base copy, turns off horizontal alignment on the new layer action's first
        /// SmartglovesConstraint, which it expects to be present.
        /// </summary>
        public override void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip,
            BaseTimeActionLayer layer,
            TimeAction newLayerAction, TimeLong recordingLength
        )
        {
            base.ApplyRecordedActionIntoANewLayerAction(actorClip, layer, newLayerAction,
                recordingLength);
            newLayerAction.GetFirstConstraintByType<SmartglovesConstraint>().horizontallyAlign =
                false;
        }

        #region Smartglove to CoilPro

        /// CoilPro Component
        [IgnoreMember]
        internal CoilProComponent CoilPro =>
            (liveTargetReference.component.entity.world as WorldBase).GetCoilPro();

        /// <summary>
        /// Resolved from the target's world, cast to WorldBase, on every access.
        /// </summary>
        [IgnoreMember]
        internal CoilProLiveAction CoilProAction =>
            (liveTargetReference.component.entity.world as WorldBase).GetCoilProLiveAction();


        public override void OnUpdateFromLatestLiveFrame()
        {
            base.OnUpdateFromLatestLiveFrame();

            // Runs before the background check, so availability changes are reported even in the
            // background.
            CheckCoilProStatus(GetLiveInputComponent<SmartglovesComponent>());
            if (IsInBackground)
            {
                return;
            }

            // Check if 'Coil on wrist'
            SmartglovesComponent smartglove =
                liveTargetReference.component?.entity.GetComponentInChildren<SmartglovesComponent>();
            // Trust logic runs only when the glove has an arm sensor in world space.
            if (smartglove != null && smartglove.TryGetArmSensorInWorld(out MCUSensorComponent arm3))
            {
                // If the arm is offline or the first flip is not decided yet, reset the trust buffers.
                if (arm3.isOffline ||
                    !arm3.IsEmfFlipDecided)
                {
                    _emf_residual_buffer = 0f;
                    _position_previous = Vector3.Zero;
                    _position_trust_buffer = 0;
                    _position_Trust_buffer_target = 0;
                    _position_Trust_buffer_velocity = 0;
                }
                else
                {
                    // Position Trust
                    // If (a) EMF Residual Shifts or (b) Hand Moves, request resampling. 
                    if (arm3.RelativeEmfResidual > _emf_residual_buffer + 1f
                        || Vector3.DistanceSquared(_position_previous, arm3.position) >
                        TRUST_STEP_BEFORE_RESAMPLE_SQUARED)
                    {
                        // Stores the new baseline, so the next resample needs further movement or
                        // a residual rise.
                        _position_previous = arm3.position;
                        _emf_residual_buffer = arm3.RelativeEmfResidual;

                        // For example, a length of 3.6 gives (3.6 - 4.8) / (2.4 - 4.8) = 0.5.
                        float trustFromDistance = Mathf.InverseLerp(TRUST_DISTANCE_MAX,
                            TRUST_DISTANCE_MIN,
                            _position_previous.Length());
                        // For example, a residual of 9 gives (9 - 12) / (6 - 12) = 0.5; a residual
                        // of 6 gives 1.
                        float trustFromEMF = Mathf.InverseLerp(12f, 6f, _emf_residual_buffer);
                        // The weaker source wins; distance 0.5 and EMF 0.8 give a target of 0.5.
                        _position_Trust_buffer_target = Mathf.Min(trustFromEMF,
                            trustFromDistance);
                    }

                    // Checked every frame, not only on a resample, and it leaves the resample
                    // baseline untouched.
                    if (arm3.IsEMFSaturated)
                    {
                        _position_Trust_buffer_target = 0f;
                    }

                    // Eases the trust toward the target with a 0.1 smoothing parameter instead of
                    // jumping.
                    _position_trust_buffer = Mathf.SmoothDampLerp(_position_trust_buffer,
                        _position_Trust_buffer_target,
                        ref _position_Trust_buffer_velocity,
                        0.1f);

                    // A residual below 6 is the level at which EMF trust reaches 1; the flag
                    // forces one alignment right after calibration.
                    if (_justCalibrated || arm3.RelativeEmfResidual < 6f)
                    {
                        JalvorixCaptureTools.SensorHub.Smartglove.SmartGlovesNewtonRelations.
                            AlignImuHandToCoilHand(smartglove, CoilPro);
                        _justCalibrated = false;
                    }

                    // Retried on each frame until the CoilPro action exposes the constraint.
                    if (!_enabledUseLocalHand)
                    {
                        var constraint = CoilProAction?.
                            GetFirstConstraintByType<SmartglovesCoilProConstraint>();
                        if (constraint != null)
                        {
                            constraint.UseLocalHandOrientation = true;
                            _enabledUseLocalHand = true;
                        }
                    }
                }

                // Also runs after a reset, so an offline or undecided arm receives a trust of 0.
                arm3.Position_Trust = _position_trust_buffer;
                // A pending spaceflip is cleared only once the flip has been decided.
                if (arm3.spaceflip)
                {
                    if (arm3.IsEmfFlipDecided)
                    {
                        arm3.spaceflip = false;
                    }
                }
            }
        }

        private void AfterCalibration()
        {
            _justCalibrated = true;
        }

        /// <summary>
        /// A null glove yields false; no event is raised here.
        /// </summary>
        public void InitializeCoilProAvailability(SmartglovesComponent smartglove)
        {
            IsCoilProAvailable = smartglove?.IsCoilProAvailable() ?? false;
        }

        /// <summary>
        /// A null glove is skipped. Otherwise the event carries the new state, the glove, the
        /// CoilPro component and the CoilPro action.
        /// </summary>
        private void CheckCoilProStatus(SmartglovesComponent smartglove)
        {
            if (smartglove == null)
            {
                return;
            }

            bool isCoilProAvailable = smartglove.IsCoilProAvailable();
            if (isCoilProAvailable != IsCoilProAvailable)
            {
                IsCoilProAvailable = isCoilProAvailable;
                OnCoilProAvailableStateChanged?.Invoke(this,
                    new SmartglovesCoilProAvailableEventArg(isCoilProAvailable, smartglove,
                        CoilPro,
                        CoilProAction));
            }
        }

        #endregion
    }
}
