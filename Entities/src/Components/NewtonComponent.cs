/*
 * Defines a serialized actor component that ties a humanoid rig to live input devices (a
 * body-capture suit, left and right gloves, a face capture and a coil device) and runs their
 * calibration. Calibrate drives the main path: it locks world playback, poses the rig, calibrates
 * the suit, then the gloves, then the coil, aligns the root or the locomotion, and gathers
 * keyframe commands that it returns to the caller. A cache of calibration bone transforms, built
 * from the humanoid reference pose, feeds the pose application, the straight-pose reset and the
 * corrective-pose lookups. Pairing queries all go through the owning World and can filter out
 * devices that are not live. The rest resolves serialized references after load, forwards
 * visibility to the meshes, and draws debug gizmos, including queued timed draw actions shared
 * under a lock.
 */
using System;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Extensions;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence;
using Entities.Pipeline;
using Entities.Pipeline.Passes;
using Entities.Physics;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Synchronization;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.CommandApiTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;
using System.Numerics;

namespace Entities.Components;

/// <summary>
/// MessagePack writes the members marked Key under their key strings and skips IgnoreMember ones.
/// Saved data is therefore matched by those strings, not by member names: a member can be renamed
/// freely, but changing a key string stops existing data from loading into it.
/// </summary>
[MessagePackObject]
public class NewtonComponent : DependableEntityComponent,
    IDeserializerHandler, ICenterOfMassSource, IChangeComponentID, IVisibilityStateHandler, ISynchronizedMemberPathSegment, IGizmoPassHandler, INewtonoid, ILockProvider
{
    [IgnoreMember]
    private static readonly ILogger _logger = Entities.Abstractions.Helper.Logger.GetLogger<NewtonComponent>();
    /// <summary>
    /// Used when live data is applied and calibration is performed
    /// </summary>
    /// <remarks>
    /// Just a helper transform
    /// </remarks>
    [IgnoreMember]
    private Transform? _calibrationRootTarget;
    /// <summary>
    /// Set by RequestResetToStraightPose and consumed by CheckForResetToStraightPose. The reset
    /// therefore runs on the next check instead of at the moment it is requested.
    /// </summary>
    [IgnoreMember]
    private bool _doResetToStraightPose = false;
    /// <summary>
    /// Starts true. Calibrate clears it and SetNewtonNeedsCalibration raises it again.
    /// NeedsCalibration also requires the actor to be calibratable, so this flag alone does not
    /// decide the answer.
    /// </summary>
    [IgnoreMember]
    private bool _needsCalibration = true;
    /// <summary>
    /// Created on first access through PoseProcessor. HasPoseProcessor reads this field directly so
    /// that it can ask without creating one.
    /// </summary>
    [IgnoreMember]
    private HumanoidPoseProcessor? _humanoidPoseProcessor;
    /// <summary>
    /// Keeps track of all bones in the reference pose, with transforms that deviate from the model
    /// of the character being skinned. These are used for calibration.
    /// </summary>
    /// <remarks>
    /// Values are populated through <see cref="UpdateCalibrationBoneTransforms"/>,
    /// and applied through <see cref="ApplyCalibrationPose"/>.
    /// </remarks>
    [IgnoreMember]
    private readonly Dictionary<HumanBodyBone, Transform> _calibrationBoneTransforms = new();

    /// <summary>
    /// Changing this value will cause a soft switch between IK spaces.
    /// </summary>
    public const string SOFT_IK_SETTINGS_VALUE = "FeatureFlags.UseLocomotionSoftIK";
    public const string MULTI_SENSOR_SETTINGS_VALUE = "FeatureFlags.UseLocomotionMultiSensor";

    /// <summary>
    /// Interference DEBUG
    /// </summary>
    [IgnoreMember,
        ExposedProperty("Interference DEBUG")]
    public bool interferenceDebug = false;

    /// <summary>
    /// Smartsuit Arm Distortion
    /// </summary>
    [IgnoreMember,
        ExposedProperty("Smartsuit Arm Distortion")]
    public bool smartsuitProArmDistortion = true;

    /// <summary>
    /// Show Actor DEBUG
    /// </summary>
    [IgnoreMember, ExposedProperty("Show Actor DEBUG")]
    public bool ActorDebug = false;

    /// <summary>
    /// Show Smartgloves DEBUG
    /// </summary>
    [IgnoreMember, ExposedProperty("Show Smartgloves DEBUG")]
    public bool smartglovesDebug = false;

    /// <summary>
    /// Show foot locks DEBUG
    /// </summary>
    [IgnoreMember, ExposedProperty("Show foot locks DEBUG")]
    public bool footLocksDebug = false;

    /// <summary>
    /// Show center of mass DEBUG
    /// </summary>
    [IgnoreMember, ExposedProperty("Show center of mass DEBUG")]
    public bool centerOfMassDebug = false;

    /// <summary>
    /// Sensor DEBUG
    /// </summary>
    [IgnoreMember, ExposedProperty("Sensor DEBUG")]
    public DrawDebugSensorsSettings SensorDebugSettings { get; } = new DrawDebugSensorsSettings();

    /// <summary>
    /// Show bounding box DEBUG
    /// </summary>
    [IgnoreMember, ExposedProperty("Show bounding box DEBUG")]
    public bool DrawCharacterBounds = false;

    /// <summary>
    /// Show Calibration DEBUG
    /// </summary>
    [IgnoreMember, ExposedProperty("Show Calibration DEBUG")]
    public bool calibrationInfoDebug = false;

    /// <summary>
    /// Show Skeleton
    /// </summary>
    [IgnoreMember, ExposedProperty("Show Skeleton")]
    public bool ShowSkeleton = false;

    /// <summary>
    /// Show Hi Pose
    /// </summary>
    [IgnoreMember, ExposedProperty("Show Hi Pose")]
    public bool ShowHiPose = false;

    [IgnoreMember, ExposedProperty("Show Coil Pro DEBUG")]
    public bool ShowCoilProDebug = false;

    /// <summary>
    /// Each entry is (draw action, id, remaining time). AddDrawAction fills the list and
    /// DrawGizmoActions drains it. Both take _gizmoLock, because they can run on different callers.
    /// </summary>
    [IgnoreMember]
    private List<(Action, long, float)> _gizmoActions { get; set; } = [];
    [IgnoreMember]
    private object _gizmoLock = new();
    /// <summary>
    /// Created lazily by the center-of-mass gizmo with room for 100 points. The trail then lives
    /// and keeps growing as long as this component does.
    /// </summary>
    [IgnoreMember]
    private Trail com_trail;
    [IgnoreMember]
    private Trail hip_trail;

    /// <summary>
    /// Maps each bone to its mesh collider. The bounding-box gizmo merges the boxes of a fixed set
    /// of these, and OnDeserialize resolves every entry against the world.
    /// </summary>
    [Key("boneMeshColliders")]
    internal ComponentDictionary<HumanBodyBone, ComponentReference<MeshColliderComponent>> boneMeshColliders { get; set; } = new ComponentDictionary<HumanBodyBone, ComponentReference<MeshColliderComponent>>();

    [Key("humanoidComponentReference")]
    public ComponentReference<HumanoidComponent> humanoidComponentReference { get; private set; } = new ComponentReference<HumanoidComponent>();

    /// <summary>
    /// Main body <see cref="ActorProfileComponent"/> used to associate and modify body proportions.
    /// </summary>
    [Key("actorprofileReference")]
    public ComponentReference<ActorProfileComponent> actorProfileComponentReference { get; private set; } = new ComponentReference<ActorProfileComponent>();

    /// <summary>
    /// Main AnimatableComponent used to apply animations on this Entity.
    /// </summary>
    [Key("animatableComponentReference")]
    public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } = new ComponentReference<AnimatableComponent>();

    /// <summary>
    /// A non-null component behind this reference is what IsUnpairedLiveInputGhost reports. That
    /// blocks calibration and skips the face toggle on load.
    /// </summary>
    [Key("ghostComponentReference")]
    public ComponentReference<GhostComponent> ghostComponentReference { get; private set; } = new ComponentReference<GhostComponent>();

    /// <summary>
    /// Keeps track of assigned <see cref="PositionRotationOffsetComponent"/> Entities, to track IMU position and orientations of specific <see cref="SmartsuitMCUSensorType"/>s.
    /// </summary>
    [Key("imuTransformMap")]
    internal ComponentDictionary<SmartsuitMCUSensorType, ComponentReference<PositionRotationOffsetComponent>> imuTransformMap { get; set; } = new ComponentDictionary<SmartsuitMCUSensorType, ComponentReference<PositionRotationOffsetComponent>>();

    /// <summary>
    /// Keeps track of assigned <see cref="PositionOffsetComponent"/> Entities, to track where computations are made.
    /// </summary>
    [Key("bonylandmarkMap")]
    internal ComponentDictionary<string, ComponentReference<PositionOffsetComponent>> bonyLandmarkMap { get; set; } = new ComponentDictionary<string, ComponentReference<PositionOffsetComponent>>();

    /// <summary>
    /// The body mesh, together with the face and faceless meshes below, receives the alpha in
    /// OnEntityVisibilityStateChange and the visibility in the SetShowNewton methods.
    /// </summary>
    [Key("meshComponentReference")]
    public ComponentReference<MeshBaseComponent> meshComponentReference { get; private set; } = new ComponentReference<MeshBaseComponent>();

    [Key("faceMeshComponentReference")]
    public ComponentReference<MeshBaseComponent> faceMeshComponentReference { get; private set; } = new ComponentReference<MeshBaseComponent>();

    [Key("facelessMeshComponentReference")]
    public ComponentReference<MeshBaseComponent> facelessMeshComponentReference { get; private set; } = new ComponentReference<MeshBaseComponent>();

    /// <summary>
    /// GetCenterOfMass delegates straight to the component behind this reference, so it must
    /// resolve before that call.
    /// </summary>
    [Key("centerOfMassSource")]
    internal ICenterOfMassSourceComponentReference<BodyCenterOfMassComponent> centerOfMassSource { get; private set; } = new ICenterOfMassSourceComponentReference<BodyCenterOfMassComponent>();

    /// <summary>
    /// Supplies the left and right foot analyzers used by GetLocked and by the isLocked paths in
    /// CopyFootLocksCurves.
    /// </summary>
    [Key("footGaitAnalyzerComponentReference")]
    public readonly ComponentReference<BipedGaitContainerComponent> footGaitAnalyzerComponentReference = new ComponentReference<BipedGaitContainerComponent>();

    /// <summary>
    /// Logic used for Newton locomotion, i.e. foot locks, footsteps and so on.
    /// </summary>
    [Key("locomotion2ComponentReference")]
    public readonly ComponentReference<LocomotionComponent> locomotionComponentReference = new ComponentReference<LocomotionComponent>();

    /// <summary>
    /// Explicit values keep the numbers stable. TryGetPose gives special rotations only for TPose
    /// and ForwardExtended on the upper arms, StraightPose on the upper arms, and the two step
    /// poses on the upper legs. ClapElbowsBend has no case there and falls through to identity.
    /// </summary>
    public enum CalibrationPose
    {
        StraightPose = 0,
        TPose = 1,
        ForwardExtended = 2,
        ClapElbowsBend = 3,
        LeftStep20 = 4,
        RightStep20 = 5,
    }

    /// <summary>
    /// Gets if this actor needs to be calibrated.
    /// </summary>
    public bool NeedsCalibration()
    {
        // Both conditions must hold: the actor is not a ghost and is paired to a device, and
        // calibration has not been done since the flag was last raised.
        return IsCalibratable(out _) && _needsCalibration;
    }

    public void SetNewtonNeedsCalibration()
    {
        _needsCalibration = true;
    }

    /// <summary>
    /// Runs the general IsCalibrationAllowed checks first, then the coil checks in a fixed order:
    /// connection, residual quality, range, EMF saturation, EMF flip. The first check that fails
    /// sets the state. With the defaults, a modifier of 1 and a minimum quality of MEDIUM are
    /// passed on.
    /// </summary>
    public bool IsCoilProCalibrationAllowed(out string notAllowedReason, out CoilCalibrationState calibrationState, float rangeThresholdModifier = 1f, CoilResidualQuality minResidualQuality = CoilResidualQuality.MEDIUM)
    {
        calibrationState = CoilCalibrationState.OK;
        // When the general checks fail, notAllowedReason keeps their message and calibrationState
        // stays OK, so callers must read the return value, not the state.
        if (!IsCalibrationAllowed(out notAllowedReason))
            return false;
        // With no coil connected, the remaining coil checks are skipped and the state becomes
        // NO_COIL_CONNECTED. Calibration is then refused.
        if (!CoilProHelper.IsCoilProConnected(this, out _))
        {
            calibrationState = CoilCalibrationState.NO_COIL_CONNECTED;
        }
        else if (!IsCoilResidualOfMinQuality(minResidualQuality))
        {
            calibrationState = CoilCalibrationState.RESIDUAL_TOO_HIGH;
        }
        else if (!IsCoilInRange(out bool tooClose, out bool tooFarAway, rangeThresholdModifier))
        {
            // IsCoilInRange is expected to raise one of the two flags whenever it returns false.
            // If it raises neither, the code throws instead of picking a state.
            if (tooClose)
                calibrationState = CoilCalibrationState.TOO_CLOSE;
            else if (tooFarAway)
                calibrationState = CoilCalibrationState.TOO_FAR_AWAY;
            else throw new InvalidOperationException($"Actor {entity.name} is not within range of Coil Pro, but but is neither too close or too far away");
        }
        else if (IsCoilEmfSaturated())
        {
            calibrationState = CoilCalibrationState.SATURATED_EMF_SENSOR;
        }
        else if (!IsCoilEmfFlipDecided())
        {
            calibrationState = CoilCalibrationState.UNDECIDED_EMF_FLIP;
        }

        // Overwrites any earlier reason, even when the state is OK, so on success the string holds
        // the description of OK.
        notAllowedReason = $"<b>{entity.name}</b>: {calibrationState.GetDescription()}";
        return calibrationState == CoilCalibrationState.OK;

    }

    /// <summary>
    /// Gets if calibration is possible, given any live data present.
    /// </summary>
    /// <returns>
    /// True if calibratable, and false otherwise. Client should call <see cref="IsCalibrationAllowed(out string)"/>
    /// to check for more specific reasons why calibration is not allowed.
    /// </returns>
    public bool IsCalibratable(out string notAllowedReason)
    {
        // Checks run in order, and only the first failing one sets the message. The ghost check
        // comes before the pairing check.
        notAllowedReason = null;
        // Pairing here uses the default that counts disconnected devices, so a paired but offline
        // device still passes. IsCalibrationAllowed reports the offline case separately.
        if (this.IsUnpairedLiveInputGhost())
        {
            notAllowedReason = $"Actor <b>{entity.name}</b> is an unpaired live input ghost.";
        }
        else if (!this.IsPairedToAnySensorHubDevice())
        {
            notAllowedReason = $"Actor <b>{entity.name}</b> is not paired to any input devices.";
        }
        return string.IsNullOrWhiteSpace(notAllowedReason);
    }

    private bool TryGetRetargetedCharacter(out AnimatableComponent character)
    {
        // The pattern match accepts only a retarget source whose target is valid. A missing
        // component or an invalid target both leave character null.
        if (entity.GetComponent<Animation.RetargetedSkinSourceComponent>() is not { target.IsValid: true } retargetSource)
            character = null;
        else
            character = retargetSource.target.component;
        return character != null;
    }

    /// <summary>
    /// Gets if calibration is allowed for this Actor at this moment.
    /// </summary>
    public bool IsCalibrationAllowed(out string notAllowedReason)
    {
        notAllowedReason = null;
        // The specific reason from IsCalibratable is passed through unchanged when that check
        // fails.
        if (!IsCalibratable(out notAllowedReason))
        {
            return false;
        }
        // A device counts as disconnected when the paired-device count falls once offline devices
        // are excluded; see IsPairedToDisconnectedSensorHubDevices.
        if (IsPairedToDisconnectedSensorHubDevices())
        {
            notAllowedReason = $"Actor <b>{entity.name}</b> is paired to a disconnected input device - please unpair or reconnect.";
        }
        else if (!this.IsVisible)
        {
            // if retargeted character is visible, allow calibration
            // if no character is found just cancel gracefully
            if (!TryGetRetargetedCharacter(out var character) || !character.IsVisible)
            {
                // Picks the message by whether a retargeted character was found at all. With no
                // character the text mentions only the actor; with a hidden character it names
                // both.
                notAllowedReason = character == null
                    ? $"Actor <b>{entity.name}</b> needs to be Visible to calibrate."
                    : $"Actor <b>{entity.name}</b> or Character {character.entity.name} needs to be Visible to calibrate.";
            }
        }

        return string.IsNullOrWhiteSpace(notAllowedReason);
    }

    /// <summary>
    /// [Synchronization] Calibrate actor, given its current paired input devices.
    /// </summary>
    public List<object> Calibrate(CommandAPICalibrationInput calibrationInput = null)
    {
        // commands is returned to the caller. undoCommands is collected by the clear-and-key calls
        // but stays local to this method.
        var commands = new List<object>();
        var undoCommands = new List<object>();
        calibrationInput ??= new CommandAPICalibrationInput();

        //temp solution to avoid wrong poses settings from outside script _refactor-biped_ 
        if (!calibrationInput.useCustomPose) calibrationInput.pose = BalancedNewtonPose.StraightPose;

        // Holding the world playback lock keeps playback from moving the rig while poses, device
        // calibrations and keys are applied. Everything up to the suit calibration keys runs
        // inside it.
        lock ((entity.world as World).playbacklock)
        {
            // Poses the rig and places it at the calibration position before any device is
            // measured. The pose comes from GetCalibrationPose, not from calibrationInput.pose.
            SetCalibrationState(true, calibrationInput);

            // don't calibrate suit unless only a suit is connected
            bool calibratedSmartsuitThisRun = false;
            // Passes ignoreDisconnected and smartsuitOnly as true, so only a live body device with
            // a suit live action counts as paired.
            bool suitIsPaired = TryGetPairedBodyCapture(out var pairedSSP, true, true);
            bool skipSuit = calibrationInput.skipSuit || !suitIsPaired;

            bool leftGloveIsPaired = TryGetPairedSmartgloveLeft(out var pairedLeftGlove, true);
            var leftGlove = pairedLeftGlove?.device;
            bool rightGloveIsPaired = TryGetPairedSmartgloveRight(out var pairedRightGlove, true);
            var rightGlove = pairedRightGlove?.device;
            // Gloves are skipped when the input asks for it or when neither glove is live. One
            // live glove is enough to run glove calibration for that side.
            bool skipGloves = calibrationInput.skipGloves || !(leftGloveIsPaired || rightGloveIsPaired);

            //intermediate calibration data
            float wristDistance = 0f;

            // Only a live coil counts. Its presence switches on the coil branches below: the root
            // reset, the forward direction, the wrist measurement, the coil calibration and the
            // clearing of root keys.
            bool coilIsPaired = TryGetPairedCoilPro(out var pairedCoil, true);
            TryGetLiveActorClip(out LiveActorClip liveActorClip);
            CoilProComponent coilPro = pairedCoil?.device;
            TransformComponent rootTransform = entity.root.transform;
            // With root alignment requested, the root is reset to local position (0, 0, -1),
            // identity rotation and unit scale before measuring. AlignRootToCoilSpace then places
            // the actor from the measured ground position.
            if (coilIsPaired && calibrationInput.DoRootAlignmentToCoilSpace)
            {
                if (coilIsPaired)
                {
                    //reset root transform to (0f, 0f, -1f) pos before calibrating
                    rootTransform.localPosition = -Vector3.UnitZ;
                    rootTransform.localRotation = Quaternion.Identity;
                    rootTransform.localScale = Vector3.One;
                }
            }

            if (coilIsPaired)
            {
                // Coil-based calibration needs both hands, so a live coil with fewer than two live
                // gloves throws. That exception leaves the lock, and the state stays as set above.
                if (!leftGloveIsPaired || !rightGloveIsPaired)
                {
                    throw new InvalidOperationException($"Expected two paired Smartgloves to perform Coil-based calibrations. Has left glove: {leftGloveIsPaired}, has right glove {rightGloveIsPaired}");
                }
                // Sets the glove forward direction from this entity's current forward and the
                // coil, before the gloves or the coil are calibrated.
                SetForwardDirection(calibrationInput, coilPro, leftGlove, rightGlove);

                if (!skipSuit)
                {
                    // Measures the straight-line distance between the two glove hand positions. It
                    // is later passed to the suit calibration as the wrist spacing for the pose.
                    // For example, hands at x = -0.25 and x = 0.25 give 0.5, which is logged as
                    // 50cm.
                    SmartGlovesNewtonRelations.GetHandPosition(leftGlove, out var sgLeftPos, out _, out _, null);
                    SmartGlovesNewtonRelations.GetHandPosition(rightGlove, out var sgRightPos, out _, out _, null);
                    wristDistance = Vector3.Distance(sgLeftPos, sgRightPos);
                    calibratedSmartsuitThisRun = false;
                    _logger.Information("Wrist distance measured to {Distance}cm.", $"{wristDistance * 100f:N0}");
                }
            }

            // The suit is calibrated before the gloves. With a coil, calibratedSmartsuitThisRun
            // stays false, so the glove step does not treat the run as including the suit.
            if (!skipSuit)
            {
                CalibrateSmartsuit(pairedSSP, commands, calibrationInput, wristDistance);
                calibratedSmartsuitThisRun = !coilIsPaired;
            }
            if (!skipGloves)
            {
                // Each glove is calibrated with the other glove passed alongside. The call runs
                // only for a glove that is live.
                if (leftGloveIsPaired) CalibrateSmartglove(leftGlove, commands, calibratedSmartsuitThisRun, rightGlove);
                if (rightGloveIsPaired) CalibrateSmartglove(rightGlove, commands, calibratedSmartsuitThisRun, leftGlove);
            }

            // Coil Pro needs to happen after glove calibration, because glove calibration reset the BalancedNewton pose
            if (coilIsPaired)
            {
                // Runs after glove calibration, because glove calibration resets the balanced pose
                // that the coil step measures against.
                CalibrateCoilPro(commands, undoCommands, calibrationInput, coilPro, leftGlove, rightGlove);

                // Root alignment moves the whole entity into coil space. Otherwise, when the suit
                // was calibrated, only the live locomotion is shifted to the measured position.
                if (calibrationInput.DoRootAlignmentToCoilSpace)
                {
                    AlignRootToCoilSpace(coilPro, leftGlove, rightGlove);
                }
                else if (!skipSuit)
                {
                    AlignLocomotionToCalibratedPosition(pairedSSP.liveAction as SmartsuitProLiveAction, coilPro, leftGlove, rightGlove);
                }

                // The constraint that ties gloves to the coil is switched on only after the coil
                // has been placed, so it starts from the calibrated pose.
                var coilConstraint = pairedCoil.liveAction.GetFirstConstraintByType<SmartglovesCoilProConstraint>();
                coilConstraint?.SetIsActive(true);
            }

            if (!skipGloves)
            {
                // Calibration keys are added only for sides that are live and whose live action is
                // the glove action type.
                if (leftGloveIsPaired && pairedLeftGlove.liveAction is SmartgloveLiveAction sgLeftLiveAction)
                {
                    _logger.Information("Adding calibration keys for left Smartglove.");
                    sgLeftLiveAction.AddCalibrationKeys(sgLeftLiveAction, pairedLeftGlove.device, commands);
                }
                if (rightGloveIsPaired && pairedRightGlove.liveAction is SmartgloveLiveAction sgRightLiveAction)
                {
                    _logger.Information("Adding calibration keys for right Smartglove.");
                    sgRightLiveAction.AddCalibrationKeys(sgRightLiveAction, pairedRightGlove.device, commands);
                }
            }

            // remove any previous animation
            if (coilIsPaired)
            {
                // remove whatever animation is on the rootTransform, it will interfere with the livestream
                TimeAction actRoot = liveActorClip.GetRootAction();
                // Clears and keys the root local position and rotation on the clip's root action,
                // so animation left on the root does not fight the live stream. Both command lists
                // receive the changes.
                actRoot.ClearAndKeyProperty(rootTransform, "*MainTarget*", nameof(rootTransform.localPosition), commands, undoCommands);
                actRoot.ClearAndKeyProperty(rootTransform, "*MainTarget*", nameof(rootTransform.localRotation), commands, undoCommands);
            }

            if (!skipSuit)
            {
                // Add calibration keyframe for suit loading animation, to restart playback at same position
                if (pairedSSP.liveAction is SmartsuitProLiveAction sspLiveAction)
                {
                    // Keys the suit calibration so that playback can restart from the same
                    // position.
                    _logger.Information("Add calibration keys for Smartsuit Pro.");
                    sspLiveAction.AddCalibrationKeys(sspLiveAction, commands);
                }
            }
        }
        // Cleared only when Calibrate finishes without an exception, after the lock is released.
        _needsCalibration = false;
        // Clearing the state only resets isCalibrationInProgress. The calibration pose already
        // applied to the rig stays in place.
        if (calibrationInput.AutoClearCalibrationState)
        {
            SetCalibrationState(false, BalancedNewtonPose.StraightPose);
        }
        return commands;
    }

    /// <summary>
    /// Solves the coil's world placement so the measured glove hand positions match the rig's hand
    /// positions. It then keys the calibrated height, local position and local rotation on the coil
    /// layer.
    /// </summary>
    internal void CalibrateCoilPro(List<object> bundledCommands, List<object> undoBundledCommands, CommandAPICalibrationInput calibrationInput, CoilProComponent coil, SmartglovesComponent sgLeft, SmartglovesComponent sgRight)
    {
        // Nothing happens when the coil is skipped, or when both the Y and XZ parts are skipped.
        if (calibrationInput.skipCoil || (calibrationInput.skipCoil_Y && calibrationInput.skipCoil_XZ))
        {
            return;
        }

        _logger.Information("[CalibrateCoilPro] Starting Coil Pro calibration");
        // Both gloves are required, because the placement averages the two hands.
        if (sgLeft == null || sgRight == null)
        {
            throw new NullReferenceException("Needs both a Smartglove Left and Smartglove Right to calibrate Coil Pro.");
        }

        LiveActorClip liveActorClip = (entity.world as World).GetLiveActorClip(this);
        // Throws when the live clip has no coil layer. A missing clip would already fail on the
        // line above.
        BaseLayer coilLayer = liveActorClip.GetCoilProLayer() ?? throw new InvalidOperationException($"Coil Pro layer not found in {typeof(LiveActorClip)}");
        // An upside-down coil flips the measured Y, the up vector, the rotation and the Z of the
        // position below.
        bool isUpsideDown = coil.IsUpsideDown();
        // Puts the rig in the requested pose with zero wrist spacing, so the rig hand positions
        // read below come from that pose.
        BalancedNewton.SetPose(this, calibrationInput.pose, 0f);

        if (liveActorClip.GetBodyLayer() is BaseTimeActionLayer bodyLayer)
        {
            // Evaluates the body layer's constraints at time zero for all its animatables, so the
            // hand bones are up to date before they are read.
            BaseAnimatableReference[] animatables = bodyLayer.animatables.ToArray();
            bodyLayer.PlayConstraints(TimeLong.zero, animatables, true, null);
        }

        SmartGlovesNewtonRelations.GetHandPosition(sgLeft, out Vector3 leftHandPosition, out Quaternion leftHandRotation, out Vector3 lowerArmStart, null);
        // The second call reuses lowerArmStart, and only the hand positions and rotations are used
        // below.
        SmartGlovesNewtonRelations.GetHandPosition(sgRight, out Vector3 rightHandPosition, out Quaternion rightHandRotation, out lowerArmStart, null);
        Vector3 newtonLeftHand = humanoidComponent.lefthand.entity.transform.position;
        Vector3 newtonRightHand = humanoidComponent.righthand.entity.transform.position;
        // In upside-down mounting the measured heights are mirrored, so Y is negated before
        // comparing them with the rig.
        if (isUpsideDown)
        {
            leftHandPosition.Y = -leftHandPosition.Y;
            rightHandPosition.Y = -rightHandPosition.Y;
        }

        // Half the difference of the summed positions is the offset from the average measured hand
        // to the average rig hand. Example: rig hands (0.3, 1, 0) and (-0.3, 1, 0), measured hands
        // (0.3, 1.2, 0.5) and (-0.3, 1.2, 0.5) give (0, 2, 0) minus (0, 2.4, 1), halved to (0,
        // -0.2, -0.5).
        Vector3 handsOffset = (newtonLeftHand + newtonRightHand - (leftHandPosition + rightHandPosition)) * 0.5f;
        // The left hand's +Z and the right hand's -Z are added, so the two hands' opposite local
        // axes combine into one facing. The vector is flattened and normalized below.
        Vector3 forward = leftHandRotation.MultiplyWithVector(Vector3.UnitZ) + rightHandRotation.MultiplyWithVector(-Vector3.UnitZ);
        forward.Y = 0f;
        forward = Vector3.Normalize(forward);
        Quaternion quarterTurn = NumericsExtension.Euler(0f, 90f, 0f);
        // The quaternion (0, 1, 0, 0) is a 180-degree turn about Y.
        Quaternion halfTurn = new Quaternion(0f, 1f, 0f, 0f);
        Vector3 up = new Vector3(0f, isUpsideDown ? -1f : 1f, 0f);

        // The inverse of the look rotation along the measured forward, followed by a quarter turn
        // about Y, turns the coil so the actor's measured facing lines up with world forward.
        Quaternion coilRotation = Quaternion.Inverse(QuaternionExtensions.LookRotation(forward, up)) * quarterTurn;
        if (isUpsideDown)
        {
            coilRotation = halfTurn * coilRotation;
        }

        // The offset is rotated into the same frame as the coil rotation, always using world up
        // here, even for an upside-down coil.
        Vector3 coilPosition = (Quaternion.Inverse(QuaternionExtensions.LookRotation(forward, Vector3.UnitY)) * quarterTurn).MultiplyWithVector(handsOffset);
        if (isUpsideDown)
        {
            coilPosition.Z = -coilPosition.Z;
        }
        // The coil's oriented center is subtracted so the coil origin, not its center, lands at
        // the solved position.
        coilPosition -= coil.GetOrientedCenter();

        if (calibrationInput.skipCoil_Y)
        {
            _logger.Information("[CalibrateCoilPro] position XZ with {useCustomHeight}:{customHeight}", coil.UseCustomHeight, coil.GetHeightFromFloor());
            // With Y skipped, the height comes from the coil's floor height, while X, Z and the
            // rotation come from the solve.
            coilPosition.Y = coil.GetHeightFromFloor();
            coil.SetPositionRotation(coilPosition, coilRotation);
        }
        else if (calibrationInput.skipCoil_XZ)
        {
            _logger.Information("[CalibrateCoilPro] position Y with {useCustomHeight}:{customHeight}", coil.UseCustomHeight, coil.GetHeightFromFloor());
            // With XZ skipped, X and Z keep the coil's current world position. Only the solved Y
            // is applied, and the rotation is left unchanged.
            coilPosition.X = coil.GetWorldPosition().X;
            coilPosition.Z = coil.GetWorldPosition().Z;
            coil.SetPosition(coilPosition);
        }
        else
        {
            _logger.Information("[CalibrateCoilPro] position coil so Actor is center in world pointing forward");
            coil.SetPositionRotation(coilPosition, coilRotation);
        }

        // Placement has already been applied at this point, so this exception leaves the coil
        // moved but unkeyed.
        if (coilLayer.action is not TimeAction coilAction)
        {
            throw new InvalidOperationException("Bad or missing TimeAction in coil pro layer. Keys not set.");
        }

        // The final Y is stored as the calibrated height before keying, so the key records it.
        coil.SetCalibratedHeight(coilPosition.Y);
        // Each key clears the property's earlier keys and adds the current value, writing into
        // both the command and the undo lists.
        coilAction.ClearAndKeyProperty(coil.CalibratedHeight, coil, coil.animatableKey, nameof(coil.CalibratedHeight), bundledCommands, undoBundledCommands, true);
        coilAction.ClearAndKeyProperty(coil.entity.transform.localPosition, coil.entity.transform, coil.animatableKey, nameof(TransformComponent.localPosition), bundledCommands, undoBundledCommands, true);
        coilAction.ClearAndKeyProperty(coil.entity.transform.localRotation, coil.entity.transform, coil.animatableKey, nameof(TransformComponent.localRotation), bundledCommands, undoBundledCommands, true);
    }

    /// <summary>
    /// Calibrates the suit through its live action. Posing and the proportion copy are applied to
    /// the live actor held by that action, which may be this component itself.
    /// </summary>
    private void CalibrateSmartsuit(IWorld.PairedSensorhubDevice<BaseLiveInputComponent> pairedSSP, List<object> bundledCommands, CommandAPICalibrationInput calibrationInput, float wristSpace = 0f)
    {
        if (pairedSSP.liveAction is not SmartsuitProLiveAction smartsuitProLiveAction)
        {
            throw new InvalidOperationException($"{nameof(pairedSSP)} does not have a live action of type {typeof(SmartsuitProLiveAction)}");
        }
        // A solver root entity with a suit component is required. Its IMU forward direction is
        // estimated before any pose is set.
        if (smartsuitProLiveAction.solverSSPRootEntity == null || !smartsuitProLiveAction.solverSSPRootEntity.TryGetComponent(out SmartsuitProComponent solverSmartsuit))
        {
            throw new InvalidOperationException($"{nameof(smartsuitProLiveAction)} does not have a {nameof(smartsuitProLiveAction.solverSSPRootEntity)} or component of type {typeof(SmartsuitProComponent)}");
        }

        _logger.Information("Calibrating : " + pairedSSP.device.entity.name);
        solverSmartsuit.EstimateIMUForwardDirection();

        NewtonComponent liveNewton = smartsuitProLiveAction.liveNewtonReference.component;
        // Only logged. Calibration continues with this component as the live actor.
        if (this == liveNewton)
        {
            _logger.Warning("NewtonComponent.CalibrateSmartsuit: LiveNewton is redundant - function exist within.");
        }

        // Order matters: the bone cache is rebuilt from the reference pose, the balanced pose is
        // set with the measured wrist spacing, and then the cached calibration transforms are
        // copied onto the bones.
        liveNewton.UpdateCalibrationBoneTransforms();
        BalancedNewton.SetPose(liveNewton, calibrationInput.pose, wristSpace);
        ApplyCalibrationTransforms(liveNewton);

        // When this actor has a profile, it is applied to the skeleton and its lengths are copied
        // to the live actor after the pose is set.
        if (actorProfileComponent != null)
        {
            actorProfileComponent.ApplyProfileToSkeleton();
            actorProfileComponent.CopyLengthsToNewton(liveNewton);
        }

        Vector3 resetOffset = Vector3.Zero;
        // The live action calibrates and adds its commands. Locomotion is then told that
        // calibration ended, with a zero offset and a zero yaw.
        smartsuitProLiveAction.Calibrate(bundledCommands, calibrationInput);
        liveNewton.locomotionComponent.OnAfterCalibration(resetOffset, 0f);
    }

    private void CalibrateSmartglove(SmartglovesComponent pairedGlove, List<object> bundledCommands, bool IncludingSmartsuit, SmartglovesComponent otherGlove)
    {
        // Any exception is logged and swallowed, so a failing glove does not stop the other glove,
        // the coil or the keying steps.
        try
        {
            _logger.Information("Calibrating : " + pairedGlove.entity.name);
            SmartGlovesNewtonRelations.ResetDefaultCalibrationValues(pairedGlove);
            SmartGlovesNewtonRelations.CalibrateStraightHand(pairedGlove, this, IncludingSmartsuit);
            SmartGlovesNewtonRelations.CalibrateForwardDirection(pairedGlove);
        }
        catch (Exception e)
        {
            _logger.Error(e, " Exception caught in CalibrateSmartglove.");
        }
    }

    private void AlignLocomotionToCalibratedPosition(SmartsuitProLiveAction smartsuitProLiveAction, CoilProComponent coil, SmartglovesComponent sgLeft, SmartglovesComponent sgRight)
    {
        _logger.Information("Align live locomotion to a new calibrated position");
        var handData = SmartglovesCoilProConstraint.PrepareHandData(humanoidComponent, sgLeft, sgRight);
        // A returned value of 0 is treated as no usable tracker estimate. Locomotion is then left
        // where it is.
        if (SmartglovesCoilProConstraint.GetEstimatedTracker(out Vector3 trackerPosition, out Quaternion trackerRotation, this, handData, coil, GetShowNewtonBody(), out float _, true, false, false, false) == 0f)
        {
            _logger.Warning("Failed to retrieve position from Paired Smartgloves");
            return;
        }

        TransformComponent root = humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).root.transform;
        // The estimated tracker pose is brought into the hips' root space and its height is
        // dropped, so only the floor-plane offset is passed on.
        Vector3 localPosition = root.InverseTransformPoint(trackerPosition);
        localPosition.Y = 0f;
        // Yaw is the negated local Y Euler angle of the tracker rotation, passed together with the
        // offset to the live actor's locomotion.
        float yaw = -root.InverseTransformRotation(trackerRotation).ToEuler().Y;
        smartsuitProLiveAction.GetLiveNewton().locomotionComponent.OnAfterCalibration(localPosition, yaw);
    }

    private void AlignRootToCoilSpace(CoilProComponent coil, SmartglovesComponent sgLeft, SmartglovesComponent sgRight)
    {
        _logger.Information("Align entity root to coil space");
        // Gets a ground point and a forward direction from both gloves and the coil. The entity is
        // then placed there facing that direction with world up.
        SmartGlovesNewtonRelations.GetGroundPositionForNewton(this, new[] { sgLeft, sgRight }, coil, out Vector3 groundPosition, out Vector3 groundForward);
        entity.transform.position = groundPosition;
        entity.transform.rotation = QuaternionExtensions.LookRotation(groundForward, Vector3.UnitY);
    }

    [IgnoreMember]
    public bool isCalibrationInProgress { get; private set; }

    public void SetCalibrationState(bool isCalibrating, BalancedNewtonPose pose = BalancedNewtonPose.StraightPose)
    {
        isCalibrationInProgress = isCalibrating;

        // Entering calibration sets the pose, applies the cached calibration pose, and moves to
        // the calibration target if one was set. Leaving calibration only clears the flag.
        if (isCalibrating)
        {
            // prepare for calibration
            BalancedNewton.SetPose(this, pose);
            ApplyCalibrationPose();
            PlaceAtCalibrationPosition();
        }
    }

    public void SetCalibrationState(bool isCalibrating, CommandAPICalibrationInput calibrationInput)
    {
        // The pose comes from the device pairings, so calibrationInput.pose is not read here.
        SetCalibrationState(isCalibrating, GetCalibrationPose(calibrationInput));
    }


    /// <summary>
    /// Sets a specific position offset to use when calibrating the actor.
    /// </summary>
    /// <param name="auto">
    /// When true, a position offset is automatically assigned based on the index of the actor, in increments of 1m.
    /// </param>
    public void SetCalibrationPosition(bool auto = true)
    {
        // auto uses the actor's slot among the visible live actors. Otherwise the target is the
        // origin.
        SetCalibrationPosition(auto ? GetCalibrationPosition() : Vector3.Zero);
    }

    public void SetCalibrationPosition(Vector3 position)
    {
        SetCalibrationPosition(position, Quaternion.Identity);
    }

    public void SetCalibrationPosition(Vector3 position, Quaternion rotation)
    {
        // The target transform is created on first use and reused afterwards. Scale is always
        // reset to one.
        _calibrationRootTarget ??= new();
        _calibrationRootTarget.SetWorldPosition(position);
        _calibrationRootTarget.SetWorldRotation(rotation);
        _calibrationRootTarget.SetLossyScale(Vector3.One);
    }

    internal void PlaceAtCalibrationPosition()
    {
        // Without a target set through SetCalibrationPosition, the actor stays where it is.
        if (_calibrationRootTarget != null)
        {
            entity.transform.SetWorldPosition(_calibrationRootTarget.position);
            entity.transform.SetWorldRotation(_calibrationRootTarget.rotation);
        }
    }

    /// <summary>
    /// Example: with three visible live actors at indexes 0, 1 and 2, the offset term is 1, so X is
    /// -1, 0 and 1.
    /// </summary>
    private Vector3 GetCalibrationPosition()
    {
        GetLiveNewtonIndex(out int index, out int count);
        // Visible live actors stand side by side along X, 1 m apart and centred on 0, at Z -2.
        return new Vector3(index - ((count - 1) * 0.5f), 0, -2);
    }

    private BalancedNewtonPose GetCalibrationPose(CommandAPICalibrationInput calibrationInput)
    {
        // Only live gloves count. Live gloves use InwardArms unless a live suit is also calibrated
        // in this run; without gloves the pose is always StraightPose.
        if (IsPairedToSmartgloves(true))
        {
            // Using Smartgloves, Newton must be paused
            // If calibrationInput.skipSuit is false, then Smartgloves Calibration must happen before SmartsuitPro calibration.
            return calibrationInput.skipSuit || !IsPairedToSmartsuitPro(true) ? BalancedNewtonPose.InwardArms : BalancedNewtonPose.StraightPose;
        }
        else
        {
            return BalancedNewtonPose.StraightPose;
        }
    }

    /// <summary>
    /// Updates the bone transforms in <see cref="_calibrationBoneTransforms"/>
    /// from the current reference pose of the character being skinned.
    /// </summary>
    public bool UpdateCalibrationBoneTransforms()
    {
        // Returns false and leaves the old cache untouched when there is no humanoid or no
        // reference pose.
        if (humanoidComponent == null || humanoidComponent.referencePose == null)
        {
            return false;
        }

        // The cache is rebuilt from scratch, so bones that no longer have an entity drop out.
        _calibrationBoneTransforms.Clear();

        // Lookup for transforms with their corresponding body parts
        Dictionary<TransformComponent, HumanBodyBone> bonesByTransform = new();

        // The first pass creates one pose per bone and a reverse lookup from transform to bone.
        // Parents can only be linked after every pose exists, which the second pass does.
        foreach (var kvp in humanoidComponent.entitybones)
        {
            var bone = kvp.Value.entity?.transform;
            if (bone != null)
            {
                // Add throws if two bones share one transform, so each bone must have its own
                // transform.
                bonesByTransform.Add(bone, kvp.Key);

                // Calibration poses replace the transforms of all body parts from the reference pose, the only exception is the hips.
                Transform pose = new()
                {
                    bodyPart = (int)kvp.Key
                };
                pose.SetLocalPosition(bone.localPosition);
                // Local position and scale come from the current bone, but the rotation comes from
                // the reference pose.
                pose.SetRotation(humanoidComponent.referencePose.GetRotation(kvp.Key), true);
                pose.SetLossyScale(bone.lossyScale);
                _calibrationBoneTransforms.Add(kvp.Key, pose);
            }
        }

        foreach (var kvp in humanoidComponent.entitybones)
        {
            var bone = kvp.Value.entity?.transform;
            if (bone != null)
            {
                // Every linked pose gets the hips pose as root, so the hips bone must have a
                // transform for this pass to work.
                var pose = _calibrationBoneTransforms[kvp.Key];

                // A parent is linked only when the parent transform is itself one of the humanoid
                // bones. Other parents are left unset.
                if (bone.parent != null && bonesByTransform.ContainsKey(bone.parent))
                {
                    var parentpart = bonesByTransform[bone.parent];
                    pose.parent = _calibrationBoneTransforms[parentpart];
                }

                // Root is used for all transforms without a transform parent
                pose.root = _calibrationBoneTransforms[HumanBodyBone.Hips];
            }
        }

        // Make sure the rotations are correct after changes to parents etc
        SyncAllCalibrationTransforms();

        return true;
    }

    /// <summary>
    /// Freezes internal updates on all bones, and Newton entity, while a calibration pose is applied.
    /// </summary>
    public void ApplyCalibrationPose()
    {
        // Nothing is applied until the cache has been filled by UpdateCalibrationBoneTransforms.
        if (humanoidComponent == null || humanoidComponent.entitybones.Count == 0 || _calibrationBoneTransforms.Count == 0)
        {
            return;
        }

        // The hips' parent is treated as the rig root. Its rotation is zeroed while rotations are
        // written, so the cached rotations land relative to the root, and it is restored
        // afterwards.
        TransformComponent hips = humanoidComponent.entitybones[HumanBodyBone.Hips].entity.transform;
        TransformComponent rootParent = hips.parent;

        // Temporarily reset the root rotation while the reference pose transforms are applied.
        Quaternion origRootRot = rootParent.rotation;
        rootParent.rotation = Quaternion.Identity;

        // Freeze internal updates to avoid redundant updates
        hips.FreezeInternalUpdate();

        foreach (var kvp in humanoidComponent.entitybones)
        {
            var bone = kvp.Value.entity?.transform;

            if (bone != null)
            {
                // Every bone with a transform needs a cache entry, so the cache must have been
                // built from the same bone set.
                var pose = _calibrationBoneTransforms[kvp.Key];

                // World rotation is written directly. With the root at identity, this matches the
                // cached pose rotation.
                bone.rotation = pose.rotation;
            }
        }

        // Hips require a special calculation    
        var offset = _calibrationBoneTransforms[HumanBodyBone.Hips].localPosition;

        // if actorprofile exists, use hiparmorheight as offset instead
        if (actorProfileComponent != null)
            offset.Y = actorProfileComponent.LegLength();

        // The hips height comes from the profile's leg length when one exists; otherwise it is the
        // cached reference height.
        hips.localPosition = offset;

        // Updates are unfrozen before the root rotation is restored, so the whole hierarchy
        // updates once with the final root.
        hips.UnFreezeInternalUpdate();
        rootParent.rotation = origRootRot;
    }

    public Transform GetCalibrationPoseTransform(HumanBodyBone b)
    {
        // An empty cache is filled on demand. If the rebuild fails, the lookup below returns a new
        // default transform.
        if (_calibrationBoneTransforms.Count == 0)
        {
            UpdateCalibrationBoneTransforms();
        }

        // An unknown bone gets a fresh default transform that is not stored. Edits to it do not
        // reach the cache.
        if (!_calibrationBoneTransforms.TryGetValue(b, out var value))
            return new Transform();
        return value;
    }

    public bool SyncAllCalibrationTransforms()
    {
        foreach (var kvp in _calibrationBoneTransforms)
        {
            // Resyncs each cached pose, for example after UpdateCalibrationBoneTransforms has
            // rewired parents and the root.
            kvp.Value.SyncAll();
        }

        return true;
    }

    /// <summary>
    /// Calibrates a corrective pose on the layer of the live actor clip that uses the live body capture action
    /// of type <see cref="SmartsuitProLiveAction"/>.
    /// </summary>
    public void CalibrateCorrectivePose(CalibrationPose pose, List<object> bundlecommands)
    {
        // Requires a World, a live clip for this actor, a suit live action on it, and a layer
        // using that action. If any is missing, only a warning is logged.
        if (entity.world is World w && w.GetLiveActorClip(this) is { } liveActorClip && liveActorClip.liveBodyCaptureAction.action is SmartsuitProLiveAction sspla && liveActorClip.GetFirstLayerUsingAction(sspla) is { } l)
        {
            JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitProNewtonRelations.CalibrateCorrectivePose(this, l, pose, bundlecommands);
        }
        else _logger.Warning($"{pose} not performed, Newton is not paired with live Device.");
    }

    public void ClearCorrectivePoses(List<object> bundlecommands)
    {
        // The same lookup chain as CalibrateCorrectivePose, except that a missing link is skipped
        // silently.
        if (entity.world is World w && w.GetLiveActorClip(this) is { } liveActorClip && liveActorClip.liveBodyCaptureAction.action is SmartsuitProLiveAction sspla && liveActorClip.GetFirstLayerUsingAction(sspla) is { } l)
        {
            JalvorixCaptureTools.SensorHub.SmartsuitPro.SmartsuitProNewtonRelations.ClearCorrectivePoses(this, l, bundlecommands);
        }
    }

    public void SetActiveCorrectivePoses(bool active, List<object> bundlecommands)
    {
        // Switches every pose-correction constraint on the active clip's pose-correction action.
        // The command list is not written to here.
        if (((World)entity.world).TryGetActiveClipForMainTarget(animatableComponent, out var clip) && clip is IActorClip iActorClip && iActorClip.GetActionForPoseCorrection() is { } action)
        {
            foreach (var constraint in action.baseConstraints.GetConstraintsByType<PoseCorrectionConstraint>())
            {
                constraint.isConstraintActive = active;
            }
        }
    }

    /// <summary>
    /// Used to calibrate
    /// </summary>
    [Obsolete]
    internal Quaternion GetPose(CalibrationPose pose, SmartsuitMCUSensorType type)
    {
        // Upper-arm sensors get fixed Euler rotations for TPose and ForwardExtended. The other
        // poses fall through to the leg and default cases below.
        if (type is SmartsuitMCUSensorType.LeftUpperArm or SmartsuitMCUSensorType.RightUpperArm)
        {
            if (pose == CalibrationPose.TPose)
            {
                if (type == SmartsuitMCUSensorType.LeftUpperArm)
                    return NumericsExtension.Euler(90, 0, -90);
                else
                    return NumericsExtension.Euler(90, 180, -90);
            }
            else if (pose == CalibrationPose.ForwardExtended)
            {
                if (type == SmartsuitMCUSensorType.LeftUpperArm)
                    return NumericsExtension.Euler(0, 90, -90);
                else
                    return NumericsExtension.Euler(0, -90, 90);
            }
        }

        //Ugly hardcode: assume LeftStep20 calibration pose to be a 20cm space between hip and knee.
        if ((pose == CalibrationPose.LeftStep20 || pose == CalibrationPose.RightStep20))
        {
            TransformComponent ankle = humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
            // Measures the length from the left lower-leg bone to its parent. The same length is
            // used for both legs.
            var femurLength = Vector3.Distance(ankle.position, ankle.parent.position);
            float apart = 0.2f; //20cm
            // Clamping the spacing to [0, 2L] keeps the acos argument (apart - L) / L within [-1,
            // 1].
            apart = Mathf.Clamp(apart, 0, femurLength * 2);
            // Example: L = 0.45 gives (0.2 - 0.45) / 0.45 = -0.556, acos of 123.75 degrees, so
            // delta is 56.25 degrees of thigh pitch.
            var delta = 180 - (float)Math.Acos((apart - femurLength) / femurLength) * Mathf.Rad2Deg;
            if (type == SmartsuitMCUSensorType.LeftUpperLeg && pose == CalibrationPose.LeftStep20)
                return NumericsExtension.Euler(-delta, 0, 0) * NumericsExtension.Euler(0, 90, 0);
            else if (type == SmartsuitMCUSensorType.RightUpperLeg && pose == CalibrationPose.RightStep20)
                return NumericsExtension.Euler(-delta, 0, 0) * NumericsExtension.Euler(0, -90, 0);
        }

        // Any other sensor and pose uses the cached straight-pose rotation of the bone mapped to
        // that sensor.
        return GetCalibrationPoseTransform(SmartsuitProNewtonRelations.SensorToBoneTypes[type]).rotation;
    }

    /// <summary>
    /// Tries to fetch a correction pose rotation for a corresponding calibration pose and <see cref="HumanBodyBone"/>.
    /// </summary>
    /// <returns>Returns true if rotation was specified for the posetype.</returns>
    internal bool TryGetPose(CalibrationPose pose, HumanBodyBone humanBone, out Quaternion quaternion)
    {
        // Change TPose behaviour
        if (humanBone == HumanBodyBone.LeftUpperArm || humanBone == HumanBodyBone.RightUpperArm)
        {
            // The same fixed arm rotations as GetPose, but a bone with no special case returns
            // identity and false instead of a cached rotation.
            if (pose == CalibrationPose.TPose)
            {
                if (humanBone == HumanBodyBone.LeftUpperArm)
                    quaternion = NumericsExtension.Euler(90, 0, -90);
                else
                    quaternion = NumericsExtension.Euler(90, 180, -90);

                return true;
            }

            if (pose == CalibrationPose.ForwardExtended)
            {
                if (humanBone == HumanBodyBone.LeftUpperArm)
                    quaternion = NumericsExtension.Euler(0, 90, -90);
                else
                    quaternion = NumericsExtension.Euler(0, -90, 90);

                return true;
            }

            if (pose == CalibrationPose.StraightPose)
            {
                // Direct indexing needs the cache to already hold the upper arm;
                // GetCalibrationPoseTransform is not used here to fill it.
                quaternion = _calibrationBoneTransforms[humanBone].rotation;
                return true;
            }
        }

        // Ugly hardcode: assume LeftStep20 calibration pose to be a 20cm space between hip and knee.
        if ((pose == CalibrationPose.LeftStep20 || pose == CalibrationPose.RightStep20))
        {
            // The same step-pose angle as GetPose; see the worked example there.
            TransformComponent ankle = humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
            var femurLength = Vector3.Distance(ankle.position, ankle.parent.position);
            float apart = 0.2f; //20cm
            apart = Mathf.Clamp(apart, 0, femurLength * 2);
            var delta = 180 - (float)Math.Acos((apart - femurLength) / femurLength) * Mathf.Rad2Deg;
            if (humanBone == HumanBodyBone.LeftUpperLeg && pose == CalibrationPose.LeftStep20)
            {
                quaternion = NumericsExtension.Euler(-delta, 0, 0) * NumericsExtension.Euler(0, 90, 0);
                return true;
            }
            else if (humanBone == HumanBodyBone.RightUpperLeg && pose == CalibrationPose.RightStep20)
            {
                quaternion = NumericsExtension.Euler(-delta, 0, 0) * NumericsExtension.Euler(0, -90, 0);
                return true;
            }

        }
        // Returns false for every combination not handled above, including ClapElbowsBend.
        quaternion = Quaternion.Identity;
        return false;
    }

    /// <summary>
    /// Reuses the kinematic model on this entity, or adds one. Either way it is initialized
    /// whenever it reports itself empty.
    /// </summary>
    public KinematicModelComponent GetOrAddIfNotExistKinematicModel()
    {
        //Check first if we can find a IK component on the root entity of the character (character rig)
        if (entity.TryGetComponent(out KinematicModelComponent ikC) == false)
        {
            ikC = new KinematicModelComponent(this);
            entity.AddComponent(ikC);
        }

        if (ikC.IsEmpty)
        {
            ikC.Initialize(this);
        }
        return ikC;
    }

    public void RequestResetToStraightPose()
    {
        _doResetToStraightPose = true;
    }

    /// <summary>
    /// Applies the reset requested through RequestResetToStraightPose and clears the request, so
    /// each request is applied once.
    /// </summary>
    public void CheckForResetToStraightPose()
    {
        if (_doResetToStraightPose)
        {
            BalancedNewton.SetPose(this, BalancedNewtonPose.StraightPose);
            ApplyCalibrationPose();
            _doResetToStraightPose = false;
        }
    }

    [IgnoreMember]
    public override string FriendlyName => "Newton";

    [IgnoreMember]
    public HumanoidComponent humanoidComponent => humanoidComponentReference.component;

    [IgnoreMember]
    internal HumanoidPoseProcessor PoseProcessor
    {
        get
        {
            // Built on first access from the humanoid as it is at that moment; later humanoid
            // changes do not rebuild it.
            _humanoidPoseProcessor ??= new HumanoidPoseProcessor(humanoidComponent);
            return _humanoidPoseProcessor;
        }
    }

    public bool HasPoseProcessor()
    {
        return _humanoidPoseProcessor != null;
    }

    [IgnoreMember]
    public ActorProfileComponent? actorProfileComponent => actorProfileComponentReference.component;

    [IgnoreMember]
    public AnimatableComponent animatableComponent => animatableComponentReference.component;

    /// <summary>
    /// Gets if this actor is visible.
    /// </summary>
    [IgnoreMember]
    public bool IsVisible => animatableComponent.IsVisible;

    /// <summary>
    /// Gets if this actor is marked as hidden.
    /// </summary>
    [IgnoreMember]
    public bool IsHidden => animatableComponent.IsHidden;

    [IgnoreMember]
    public GhostComponent? ghostComponent => ghostComponentReference.component;

    [IgnoreMember]
    public MeshBaseComponent? meshComponent => meshComponentReference.component;

    [IgnoreMember]
    public BipedGaitContainerComponent? footGaitAnalyzerComponent => footGaitAnalyzerComponentReference.component;

    [IgnoreMember]
    public LocomotionComponent? locomotionComponent => locomotionComponentReference.component;

    [IgnoreMember]
    public string PathSegment => guid.ToString();

    /// <summary>
    /// Joins the entity path and this component's guid segment through the shared path builder.
    /// </summary>
    [IgnoreMember]
    public string TotalPath => SerializedPropertyChange.BuildPath(new[] { entity.TotalPath, PathSegment });

    private void SetForwardDirection(CommandAPICalibrationInput calibrationInput, CoilProComponent coil, SmartglovesComponent sgLeft, SmartglovesComponent sgRight)
    {
        // The glove forward direction is taken from the entity's current forward; the calibration
        // input is not consulted.
        Vector3 forward = entity.transform.forward;
        SmartGlovesNewtonRelations.CalibrateEMF_ForwardDirection(sgLeft, sgRight, forward, coil);
    }

    /// <summary>
    /// Get the natural height of the Newton rig's hip, in relation to the ground, when standing in
    /// a neutral, forward facing t-pose.
    /// </summary>
    private float GetHipsStandingHeight()
    {
        // The profile's leg length takes precedence; otherwise the height of the hips in the
        // reference pose is used.
        if (actorProfileComponent != null)
            return actorProfileComponent.LegLength();

        var height = humanoidComponent.referencePose.HipPosition.Y;
        return height;
    }

    /// <summary>
    ///     Used for Calibration Keyframe Resets
    /// </summary>
    [Syncable("ResetPosition")]
    public void ResetPosition(Vector3 resetOffset)
    {
        // Without a suit live action, this actor's own locomotion and hips are reset. With one,
        // the live actor's locomotion takes the offset and a zero yaw.
        if (GetPairedBodyCapture()?.liveAction is not SmartsuitProLiveAction sspla)
        {
            var hips = humanoidComponent.GetBoneEntity(HumanBodyBone.Hips);
            if (hips != null)
            {
                // Locomotion gets the offset as passed. The height is replaced only afterwards,
                // for the hips position.
                locomotionComponent.Reset(resetOffset);

                // The offset is a local copy, so replacing Y affects only the hips placement
                // below.
                resetOffset.Y = GetHipsStandingHeight();

                hips.transform.localPosition = resetOffset;
            }
        }
        else if (sspla.liveNewtonReference.component is { } ln)
        {
            ln.locomotionComponent.OnAfterCalibration(resetOffset, 0f);
        }
    }

    /// <summary>
    /// Applies saved calibration value transforms for the general humanoid poserig.
    /// </summary>
    public void ApplyCalibrationTransforms(NewtonComponent newton)
    {
        // Poses come from the given actor's cache and bones, while the freeze wraps this entity's
        // root. Passing the live actor lets its calibration land on its own bones.
        var humanoid = newton.humanoidComponent;

        // Freeze internal updates to avoid redundant updates
        entity.root.transform.FreezeInternalUpdate();

        foreach (var bone in humanoid.entitybones)
        {
            if (bone.Value.entity != null)
            {
                var t = bone.Value.entity.transform;
                // Missing cache entries give default transforms, so such bones are reset to the
                // default local position and rotation.
                Transform c = newton.GetCalibrationPoseTransform(bone.Key);

                t.localPosition = c.localPosition;
                t.localRotation = c.localRotation;
            }
        }

        entity.root.transform.UnFreezeInternalUpdate();
    }

    public new void OnDeserialize()
    {
        base.OnDeserialize();

        // References are stored by id and must be resolved against the world after loading;
        // unresolved ones are written to the console.
        if (boneMeshColliders != null)
        {
            foreach (var key in boneMeshColliders.Keys)
            {
                boneMeshColliders[key]?.Deserialize(entity?.world);
            }
        }

        if (imuTransformMap != null)
        {
            foreach (var key in imuTransformMap.Keys)
            {
                imuTransformMap[key]?.Deserialize(entity?.world);
                // Indexes the entry again after the null-conditional call, so a null entry would
                // not be skipped here.
                if (!imuTransformMap[key].IsValid)
                    Console.WriteLine($"Failed to find {key.ToString()}");
            }
        }

        if (bonyLandmarkMap != null)
        {
            foreach (var key in bonyLandmarkMap.Keys)
            {
                bonyLandmarkMap[key]?.Deserialize(entity?.world);
                if (!bonyLandmarkMap[key].IsValid)
                    Console.WriteLine($"Failed to find {key}");
            }
        }

        centerOfMassSource?.Deserialize(entity?.world);

        // On load, the face mesh is shown exactly when the actor is paired to a face capture,
        // except for ghosts, which keep their stored state.
        if (!this.IsUnpairedLiveInputGhost())
        {
            SetShowNewtonFace(this.IsPairedToFaceCapture());
        }
    }

    #region Physics Related

    public Vector3 GetCenterOfMass()
    {
        return centerOfMassSource.component.GetCenterOfMass();
    }

    #endregion

    public void ChangeComponentID(Guid oldId, Guid newId)
    {
        // Rewrites stored component ids in both maps so the references keep pointing at the
        // renamed component.
        imuTransformMap?.Internal_UpdateId(oldId, newId);
        bonyLandmarkMap?.Internal_UpdateId(oldId, newId);
    }

    public void OnEntityVisibilityStateChange(EntityVisibilityState newState)
    {
        // One alpha from the visibility state is pushed to all three meshes; each mesh that does
        // not resolve is skipped.
        var alpha = newState.ToAlpha();

        if (meshComponent != null)
        {
            meshComponent.alpha = alpha;
        }

        if (faceMeshComponentReference.component != null)
        {
            faceMeshComponentReference.component.alpha = alpha;
        }

        if (facelessMeshComponentReference.component != null)
        {
            facelessMeshComponentReference.component.alpha = alpha;
        }
    }

    public void OnGizmoDraw(bool selected)
    {
        Color color = Color.white; // Initial color of the gizmo
        if (ActorDebug)
        {
            TransformComponent trans = entity.transform;
            Guid guid = entity.guid;
            // The actor marker is a 0.25 disc at the entity with a chevron in front: points (0.1,
            // 0, 0.25) and (-0.1, 0, 0.25) meet at the tip (0, 0, 0.325), all in entity space.
            EntitiesGizmo.DrawDisc(guid.ToString(), trans.position, 0.25f, trans.rotation, color);
            Matrix4x4 l2wM = trans.localToWorldMatrix;
            Vector3 p1 = l2wM.MultiplyPoint(new Vector3(0.1f, 0, 0.25f)); // Triangle point crossbar right
            Vector3 p2 = l2wM.MultiplyPoint(new Vector3(0, 0, 0.325f)); // Triangle tip
            Vector3 p3 = l2wM.MultiplyPoint(new Vector3(-0.1f, 0, 0.25f)); // Triangle point crossbar left 
            EntitiesGizmo.DrawLine(guid.ToString() + "p1", p1, p2, color);
            EntitiesGizmo.DrawLine(guid.ToString() + "p2", p2, p3, color);
        }

        if (DrawCharacterBounds)
        {
            // The box starts at the hips position. While it still has zero size, the first
            // collider box replaces it instead of being merged.
            Bounds bounds = new Bounds(humanoidComponent.hip.entity.transform.position);

            HumanBodyBone[] bodyBones = {
                HumanBodyBone.Hips,
                HumanBodyBone.Head,
                HumanBodyBone.LeftFoot,
                HumanBodyBone.RightFoot,
                HumanBodyBone.LeftHand,
                HumanBodyBone.RightHand,
                HumanBodyBone.LeftLowerArm,
                HumanBodyBone.RightLowerArm
            };

            foreach (var bone in bodyBones)
            {
                if (boneMeshColliders.TryGetValue(bone, out ComponentReference<MeshColliderComponent> compRef))
                {
                    var boneCollider = compRef.component;
                    if (boneCollider != null)
                    {
                        // Once the box has a size, each further collider box is merged into it.
                        if (bounds.Size.LengthSquared() == 0)
                        {
                            bounds = boneCollider.GetAABB();
                        }
                        else
                        {
                            bounds.Encapsulate(boneCollider.GetAABB());
                        }
                    }
                }
            }
            EntityGizmoShapes.DrawBounds(Name, bounds, color);
        }

        // Suit debug drawing needs a paired body device that is a suit component; otherwise
        // nothing in this block is drawn.
        if (interferenceDebug || SensorDebugSettings.ShowSensorPositions || calibrationInfoDebug)
        {
            ((IWorld.WorldBase)entity.world).TryGetActiveClipForMainTarget(animatableComponent, out var clip);
            var pairedsspDevice = GetPairedBodyCapture();
            var ssp = pairedsspDevice?.device as SmartsuitProComponent; //Used both for logging calibration infomration and debugging interference.
            if (ssp != null)
            {
                //if this is a liveclip, solverssp component is referenced by GetActionForPoseCorrection
                if (clip is LiveActorClip liveactorclip && liveactorclip.GetActionForPoseCorrection() is SmartsuitProLiveAction action)
                {
                    // For a live clip whose pose-correction action is the suit live action, the
                    // solver's suit is drawn instead of the paired device.
                    ssp = action.solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();
                }

                if (SensorDebugSettings.ShowSensorPositions)
                {
                    SmartsuitProNewtonRelations.DrawSensorsGizmos(ssp, this, SensorDebugSettings.IncludeRaw, SensorDebugSettings.IncludeMag, SensorDebugSettings.IncludeGyro, SensorDebugSettings.IncludeAccel, SensorDebugSettings.IncludeSpace);
                }
                if (interferenceDebug)
                {
                    // The score is drawn at the chest, rounded to whole degrees.
                    float score = SmartsuitProNewtonRelations.CalibrationScore(ssp);
                    SmartsuitProNewtonRelations.DistortionEstimation(ssp, this);
                    EntitiesGizmo.DrawText("score", humanoidComponent.chest.entity.transform.position, score.ToString("0") + "° error");
                }
                if (calibrationInfoDebug && ssp.imuForwardPolynomial != null)
                {
                    SmartsuitProNewtonRelations.DrawPolynomialVertical(ssp.imuForwardPolynomial, Vector3.UnitX, Color.green, 1f / 360, 0f, 2f, 20);
                }
                if (ssp != null && SensorDebugSettings.IncludeSpace)
                {
                    // Draws an arc at the hips from the entity forward, sized by the suit's
                    // negated forward-direction correction.
                    EntityGizmoShapes.Arc("cake", humanoidComponent.hip.entity.transform.position, Vector3.UnitY, entity.transform.forward, 1f, -ssp.ForwardDirectionCorrection, 0f, Color.orange);
                }
            }
        }

        if (smartglovesDebug)
        {
            if (TryGetActiveActorClip(out IActorClip actorClip))
            {
                // Each glove is found through the hand layer's animatable target named
                // "Smartglove"; a missing link leaves it null, and DebugDrawSmartGlove ignores
                // null.
                var leftSmartgloveRef = actorClip?.GetLeftHandLayer()?.GetAnimatableTarget("Smartglove");
                var leftSmartglove = leftSmartgloveRef?.target?.component?.entity.GetComponent<SmartglovesComponent>();
                DebugDrawSmartGlove(leftSmartglove);

                var rightSmartgloveRef = actorClip?.GetRightHandLayer()?.GetAnimatableTarget("Smartglove");
                var rightSmartglove = rightSmartgloveRef?.target?.component?.entity.GetComponent<SmartglovesComponent>();
                DebugDrawSmartGlove(rightSmartglove);
            }
        }

        // Drawn whenever a coil is paired, whatever the debug flags say. A missing or zero-width
        // residual volume is set first, keyed by the coil guid.
        if (this.TryGetPairedCoilPro(out var pairedCoil))
        {
            if (pairedCoil.device._activeResidualVolume == null || pairedCoil.device._activeResidualVolume.Size.X == 0)
            {
                pairedCoil.device.SetActiveResidualVolume(pairedCoil.device.guid.ToString());
            }
            pairedCoil.device.OnGizmoDraw(false);
        }

        if (footLocksDebug && TryGetActiveActorClip(out IActorClip actorClip2))
        {
            var bodyLayer = actorClip2.GetBodyLayer() as BaseTimeActionLayer;
            if (bodyLayer != null)
            {
                foreach (var item in bodyLayer.curveShortcuts)
                {
                    // Only the two foot labels map to bones. Other labels give -1, and the null
                    // check below skips a bone with no entity.
                    HumanBodyBone boneType = item.Label switch
                    {
                        "Left Foot" => HumanBodyBone.LeftFoot,
                        "Right Foot" => HumanBodyBone.RightFoot,
                        _ => (HumanBodyBone)(-1),
                    };

                    // Did we find a bone, to work with? (like left or right ancle)
                    var boneEntity = humanoidComponent.GetBoneEntity(boneType);
                    if (boneEntity != null)
                    {
                        var collider = boneEntity.GetComponentWithInterface<ICollider>();
                        if (collider != null)
                        {
                            // The marker sits on the ground plane under the centre of the foot
                            // collider's box, at the collider's lowest point with Y forced to 0.
                            Vector3 pos = collider.LowestPoint();
                            pos.Y = 0;
                            Vector3 posMedian = collider.GetAABB().Center;
                            Vector3 posGrd = new Vector3(posMedian.X, pos.Y, posMedian.Z);

                            bodyLayer.action.baseFCurves.GetBaseCurve(item.CurvePath);

                            var fcurvesPath = bodyLayer.GetAnimatableTarget(item.AnimatableKey).target.component.ResolvePath(item.CurvePath);

                            if (fcurvesPath != null)
                            {
                                // The property is read as a bool; any other value counts as
                                // unlocked and is drawn grey.
                                var objects = fcurvesPath.targetProperty.GetValue();

                                bool state = false;
                                if (objects is bool b3)
                                    state = b3;

                                Color shape_color = state ? item.LabelColor : Color.grey;
                                EntitiesGizmo.DrawDisc(item.Label, posGrd, 0.15f, Quaternion.Identity, shape_color);

                                if (state)
                                {
                                    // A locked foot gets two extra discs slightly smaller than the
                                    // first, which draws a thicker ring.
                                    EntitiesGizmo.DrawDisc(item.Label, posGrd, 0.145f, Quaternion.Identity, shape_color);
                                    EntitiesGizmo.DrawDisc(item.Label, posGrd, 0.140f, Quaternion.Identity, shape_color);
                                }

                            }
                        }

                    }
                }
            }
        }

        if (centerOfMassDebug)
        {
            // Needs a center-of-mass component on the hips entity; without one, nothing in this
            // block is drawn.
            var centerOfMassHumanoid = humanoidComponent.hip.entity.GetComponent<BodyCenterOfMassComponent>();
            if (centerOfMassHumanoid != null)
            {
                Color orange = Color.cyan;

                Color blue = Color.blue;

                var hipsCenterOfMass = centerOfMassHumanoid.GetCenterOfMass();

                // Asks for the center of mass of the named left upper-arm, lower-arm and hand
                // bones, then the same on the right.
                Vector3 leftFootCOM_Shoe = centerOfMassHumanoid.GetCenterOfMass(
                    humanoidComponent.GetBoneEntity(HumanBodyBone.LeftUpperArm).name,
                    humanoidComponent.GetBoneEntity(HumanBodyBone.LeftLowerArm).name,
                    humanoidComponent.GetBoneEntity(HumanBodyBone.LeftHand).name);
                Vector3 rightFootCOM_Shoe = centerOfMassHumanoid.GetCenterOfMass(
                    humanoidComponent.GetBoneEntity(HumanBodyBone.RightUpperArm).name,
                    humanoidComponent.GetBoneEntity(HumanBodyBone.RightLowerArm).name,
                    humanoidComponent.GetBoneEntity(HumanBodyBone.RightHand).name);

                EntitiesGizmo.DrawSphere("com", hipsCenterOfMass, 0.15f, Color.cyan);

                Vector3 lfCom_Shoe = humanoidComponent.GetBoneEntity(HumanBodyBone.LeftUpperArm).transform.GetWorldPosition();
                Vector3 rfCom_Shoe = humanoidComponent.GetBoneEntity(HumanBodyBone.RightUpperArm).transform.GetWorldPosition();
                // Projects the body center of mass straight down to Y = 0, the point under the
                // body.
                var projection = new Vector3(hipsCenterOfMass.X, 0, hipsCenterOfMass.Z);

                EntitiesGizmo.DrawLine("com line", hipsCenterOfMass, projection, blue);

                EntitiesGizmo.DrawRay("com l line", lfCom_Shoe, Vector3.UnitY * -0.3f, blue);
                EntitiesGizmo.DrawRay("com r line", rfCom_Shoe, Vector3.UnitY * -0.3f, blue);

                EntitiesGizmo.DrawDisc("com projection", projection, 0.15f, NumericsExtension.Euler(0, 0, 0), orange);

                EntitiesGizmo.DrawSphere("com l", leftFootCOM_Shoe, 0.05f, orange);
                EntitiesGizmo.DrawSphere("com r", rightFootCOM_Shoe, 0.05f, orange);

                EntitiesGizmo.DrawLine("com l bob", lfCom_Shoe, leftFootCOM_Shoe, orange);
                EntitiesGizmo.DrawLine("com r bob", rfCom_Shoe, rightFootCOM_Shoe, orange);



                // Add History nodes for life of the application
                if (com_trail == null) com_trail = new Trail(100);
                // Trails are created once and kept, so they show the last 100 positions across
                // frames.
                if (hip_trail == null) hip_trail = new Trail(100);

                com_trail.AddIfNew(hipsCenterOfMass);
                hip_trail.AddIfNew(humanoidComponent.hip.entity.transform.position);

                com_trail.Draw(orange);
                hip_trail.Draw(Color.yellow);
            }
        }

        if (ShowSkeleton)
        {
            // Draws every transform under the entity root, not only the humanoid bones.
            EntityGizmoShapes.RenderLinkedTransformComponents(entity.root.GetComponentsInChildren<TransformComponent>(), 1f, true, true, false);
        }

        if (ShowHiPose)
        {
            // Checks for a processor first, so turning on this gizmo never creates one.
            if (HasPoseProcessor())
            {
                EntityGizmoShapes.RenderLinkedTransforms(PoseProcessor.GetHiPoseTransforms(), true, true, entity.transform.localToWorldMatrix);
            }
        }

        // Queued draw actions run last, after every built-in gizmo.
        DrawGizmoActions();
    }

    private void DebugDrawSmartGlove(SmartglovesComponent smartglove)
    {
        if (smartglove != null)
        {
            // The hand end and lower-arm start are measured with this actor passed in. Below, they
            // are drawn through the coil as a grey line.
            SmartGlovesNewtonRelations.GetHandPosition(smartglove, out var handEnd, out _, out var lowerArmStart, this);

            if ((entity.world as IWorld.WorldBase).GetCoilPro() is CoilProComponent coil)
            {
                // The arm sensor pose is passed through the coil's position and rotation
                // transforms before drawing.
                SmartGlovesNewtonRelations.TryGetArmSensorPosition(smartglove, out Vector3 imuPosition, out Quaternion imuRotation);
                imuPosition = coil.TransformPosition(imuPosition);
                imuRotation = coil.TransformRotation(imuRotation);

                Matrix4x4 cToLmatrix = NumericsExtension.ComposeMatrix(imuPosition, imuRotation);

                Vector3 remoteLowerArmEnd = coil.TransformPosition(lowerArmStart);
                Vector3 remoteLowerArmStart = coil.TransformPosition(handEnd);
                EntitiesGizmo.DrawLine("lowerArmLine", remoteLowerArmEnd, remoteLowerArmStart, Color.grey);

                // Draws the covariance shape of the glove's position estimate, placed with the
                // coil's local-to-world matrix.
                if (smartglove.TryGetEMFCovariancePositionTransform(out var positionTransform))
                {
                    EntityGizmoShapes.DrawWireSphere("PosCovariance", coil.GetLocalToWorldMatrix() * positionTransform, Color.magenta);
                }

                // The sphere radius is 1/100 of the EMF residual, so a residual of 5 draws a 0.05
                // sphere. Colour moves from red toward green with the position trust.
                var debugLength = smartglove.GetCoilProSensorEmfResidual() * 0.01f;
                EntitiesGizmo.DrawSphere("emf_error", imuPosition, debugLength, Color.LerpHSL(Color.red, Color.green, smartglove.GetCoilProSensorPositionTrust()));

                // While the EMF flip is undecided, three arcs are drawn at 0, 120 and -120 degrees
                // around the sensor.
                if (!smartglove.IsCoilProSensorEmfFlipDecided())
                {
                    const float radius = 0.2f;
                    EntityGizmoShapes.Arc("outside", imuPosition, Vector3.UnitZ, Vector3.UnitY, radius, 45f, 135f, Color.white, 6, false);
                    EntityGizmoShapes.Arc("outside", imuPosition, NumericsExtension.Euler(0f, 120f, 0f).MultiplyWithVector(Vector3.UnitZ), Vector3.UnitY, radius, 45f, 135f, Color.white, 6, false);
                    EntityGizmoShapes.Arc("outside", imuPosition, NumericsExtension.Euler(0f, -120f, 0f).MultiplyWithVector(Vector3.UnitZ), Vector3.UnitY, radius, 45f, 135f, Color.white, 6, false);
                }

                // Saturation is marked by a red line from the coil origin to the arm sensor.
                if (smartglove.IsCoilProSensorEmfSaturated())
                {
                    EntitiesGizmo.DrawLine("saturation warning", coil.TransformPosition(Vector3.Zero), imuPosition, Color.red);
                }

                EntitiesGizmo.DrawText("arm", cToLmatrix.MultiplyPoint(Vector3.Zero) + new Vector3(0, 0.05f, 0), smartglove.IsRight ? "R" : "L", 0.5f, 0);
                SmartGlovesNewtonRelations.DrawSensors(smartglove, coil, new(0.2f, 0.8f, 1, 1), false);
            }

            // The sensors are also drawn against the rig's matching hand, whether or not a coil
            // exists.
            var actionTransform = smartglove.IsRight ? humanoidComponent.righthand.entity.transform : humanoidComponent.lefthand.entity.transform;
            SmartGlovesNewtonRelations.DrawSensors(this, smartglove);
            SmartGlovesNewtonRelations.DrawSensors(smartglove, actionTransform.position, this);
        }
    }

    /// <summary>
    /// The id works as a slot: a new action replaces the first stored one with the same id. With
    /// the default id of 0, unnamed actions replace each other.
    /// </summary>
    internal void AddDrawAction(Action action, long id = 0, float time = 0f)
    {
        lock (_gizmoLock)
        {
            // At ten stored actions, new ones are dropped, even ones whose id would replace an
            // existing entry.
            if (_gizmoActions.Count < 10)
            {
                foreach ((var act, long ida, float t) in _gizmoActions)
                {
                    if (ida == id)
                    {
                        _gizmoActions.Remove((act, ida, t));
                        break;
                    }
                }
                _gizmoActions.Add((action, id, time));
            }
        }
    }

    /// <summary>
    /// Runs each queued action once per draw. Actions with time left are kept with 1/60 subtracted,
    /// so a time of 1 keeps an action for about 60 draws; time 0 runs exactly once.
    /// </summary>
    private void DrawGizmoActions()
    {
        lock (_gizmoLock)
        {
            List<(Action, long, float)> addList = [];
            foreach ((var action, long id, float time) in _gizmoActions)
            {
                action();
                if (time > 0f)
                {
                    addList.Add((action, id, time - 1f / 60f));
                }
            }
            // The list is rebuilt rather than edited while it is being iterated, which a foreach
            // would not allow.
            _gizmoActions.Clear();
            _gizmoActions.AddRange(addList);
        }
    }

    internal void PrepareForFullPerformance()
    {
        // Each Prepare method selects the rig meshes for a device setup. The glove variants also
        // remove colliders the selected meshes do not cover.
        SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, SmartsuitProNewtonRelations.NewtonMode.FULLPERFORMANCE);
    }

    internal void PrepareForRightHandGlove()
    {
        SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, SmartsuitProNewtonRelations.NewtonMode.RIGHTHAND);
        SmartsuitProNewtonRelations.RemoveUncoveredColliders(this);
    }

    internal void PrepareForLeftHandGlove()
    {
        SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, SmartsuitProNewtonRelations.NewtonMode.LEFTHAND);
        SmartsuitProNewtonRelations.RemoveUncoveredColliders(this);
    }

    internal void PrepareForSmartGloves()
    {
        // Shows only the left and right hand meshes before removing colliders outside them.
        SmartsuitProNewtonRelations.PrepareNewtonMeshes(this, [typeof(NewtonLeftHandMeshComponent), typeof(NewtonRightHandMeshComponent)]);
        SmartsuitProNewtonRelations.RemoveUncoveredColliders(this);
    }

    public bool GetShowNewtonFace()
    {
        return faceMeshComponentReference.component is not null && faceMeshComponentReference.component.Visible;
    }

    public void SetShowNewtonFace(bool show = true)
    {
        // The face and faceless meshes are toggled as an opposite pair, and only when both exist.
        if (faceMeshComponentReference.component is not null && facelessMeshComponentReference.component is not null)
        {
            faceMeshComponentReference.component.Visible = show;
            facelessMeshComponentReference.component.Visible = !show;
        }
    }

    public void SetShowNewtonBody(bool show)
    {
        meshComponent.Visible = show;
        // The faceless body shows only when the body is shown and the face mesh is not visible, so
        // at most one head variant appears.
        facelessMeshComponentReference.component.Visible = show && !(faceMeshComponentReference.component?.Visible ?? false);
    }

    public void SetShowNewtonHands(bool show)
    {
        _logger.Information("Hands only currently not implemented.");
    }

    public bool GetShowNewtonBody()
    {
        // Reports any paired body device, including a disconnected one.
        return GetPairedBodyCapture() != null;
    }

    /// <summary>
    /// Will attempt to copy whatever footlock curve exists on the calibration pose layer, which should be the first layer on the Newton skin.
    /// The curve's current curve representation will overwrite whatever keys exist in the curve.
    /// If any curve was fetched from the <see cref="TimeAction"/> or data exists in curve, then this method will always return true.
    /// </summary>
    public bool CopyFootLocksCurves(TimeAction timeAction, bool fetchCurveKeys = false, bool removeDuplicatesFilter = true, FloatCurve leftFootLocksCopy = null, FloatCurve rightFootLocksCopy = null)
    {
        // The action must animate either an animatable keyed "SmartSuitPro" or this actor's
        // animatable; otherwise it warns and returns false.
        if (timeAction.animatables.Find(e => e.GetKey() == "SmartSuitPro") == null && timeAction.animatables.Find(e => e.target.component == animatableComponent) == null)
        {
            _logger.Warning($"CopyFootLocksCurves failed on action {timeAction.name}");
            return false;
        }

        // The paths at index 0 and 1 are the left and right foot isLocked properties, which
        // decides which copy argument each one pairs with.
        var paths = new AnimatablePath[] { animatableComponent.GetPathForPropertyInComponent(footGaitAnalyzerComponent.LeftFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked)), animatableComponent.GetPathForPropertyInComponent(footGaitAnalyzerComponent.RightFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked)) };
        int curvesReceived = 0;
        for (int i = 0; i < paths.Length; i++)
        {
            AnimatablePath path = paths[i];
            if (timeAction.GetFCurve("*MainTarget*", path.ToString()) is FloatCurve curveCopy)
            {
                // A caller-supplied copy is used as is. Otherwise the copy lives on the action
                // under the source path plus "Copy", created when missing.
                var localCopy = i == 0 ? leftFootLocksCopy : rightFootLocksCopy;
                if (localCopy == null)
                {
                    var targetRespresentationPath = path.ToString() + "Copy";
                    localCopy = timeAction.GetFCurve("*MainTarget*", targetRespresentationPath) as FloatCurve;
                    if (localCopy == null)
                    {
                        localCopy = timeAction.CreateDefaultFCurveForType(path.targetProperty.AccessorType) as FloatCurve;
                        timeAction.AddFCurve("*MainTarget*", targetRespresentationPath, localCopy);
                    }
                }
                // By default the source curve is deduplicated and then copied into the copy. With
                // fetchCurveKeys set, the direction reverses and the source is restored from the
                // copy.
                if (!fetchCurveKeys)
                {
                    if (removeDuplicatesFilter && curveCopy is { } booleanCurve)
                    {
                        BooleanCurveSegmentManager.RemoveDublicateKeys(booleanCurve);
                    }
                    localCopy.CopyFrom(curveCopy);
                }
                else
                {
                    curveCopy.CopyFrom(localCopy);
                }
                curvesReceived++;
            }
        }
        // True only when both foot curves were found; one missing curve gives false even though
        // the other was copied.
        return curvesReceived == paths.Length;
    }

    /// <summary>
    /// Tries to find an offset offset index of an actor in the actor hierachy.
    /// </summary>
    internal Vector3 CalculateResetOffset()
    {
        // Without an entity or world, the offset is zero.
        if (entity == null || entity.world == null)
            return Vector3.Zero;

        // Ghost status is checked anywhere under the root, so actors are only counted against
        // others of the same kind.
        bool ghost = entity.root.GetComponentInChildren<GhostComponent>() != null;
        int newtons = 0;

        lock ((entity.world as World).playbacklock)
        {
            foreach (var item in (entity?.world as World).RootEntities)
            {
                var actor = item.GetComponentInChildren<NewtonComponent>();
                bool isGhost = item.GetComponentInChildren<GhostComponent>() != null;

                // Counting stops at this actor's own root entity, so only actors earlier in root
                // order add to the offset.
                if (this == actor)
                {
                    break;
                }
                if (actor != null)
                {
                    if (isGhost == ghost)
                        newtons++;
                }
            }
        }
        // One metre along X per earlier actor of the same kind; two earlier non-ghost actors give
        // (2, 0, 0).
        return new Vector3(1f * newtons, 0, 0);
    }

    /// <summary>
    /// Counts visible non-ghost actors sitting directly on root entities. index is this actor's
    /// position among them, and stays 0 when this actor is not one of them.
    /// </summary>
    internal void GetLiveNewtonIndex(out int index, out int count)
    {
        index = 0;
        count = 0;
        foreach (var item in (entity?.world as World).RootEntities)
        {
            var actor = item.GetComponent<NewtonComponent>();
            if (actor != null && item.GetComponent<GhostComponent>() == null && actor.IsVisible)
            {
                if (this == actor)
                    index = count;

                count++;
            }
        }
    }

    public bool HasSmartGloveLayers()
    {
        if (TryGetActiveActorClip(out var actorClip))
        {
            if (actorClip.GetLeftHandLayer() != null || actorClip.GetRightHandLayer() != null)
            {
                return true;
            }
        }
        return false;
    }

    public bool HasBodyLayer()
    {
        if (TryGetActiveActorClip(out var actorClip))
        {
            if (actorClip.GetBodyLayer() != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only an active clip that is an actor clip counts; any other clip type returns false with a
    /// null clip.
    /// </summary>
    public bool TryGetActiveActorClip(out IActorClip iActorClip)
    {
        if ((entity.world as IWorld.WorldBase).TryGetActiveClipForMainTarget(animatableComponent, out var clip))
        {
            if (clip is IActorClip ria)
            {
                iActorClip = ria;
                return true;
            }
        }
        iActorClip = null;
        return false;
    }

    public bool TryGetLiveActorClip(out LiveActorClip liveActorClip)
    {
        return (entity.world as IWorld.WorldBase).TryGetLiveActorClip(entity, out liveActorClip);
    }

    [IgnoreMember]
    public bool IsPlayBack => false;

    public ICollider GetCollider(HumanBodyBone humanBodyBone)
    {
        return humanoidComponent.GetBoneEntity(humanBodyBone).GetComponentWithInterface<ICollider>();
    }

    public Vector3 GetHipPosition()
    {
        return GetHipsTransform().GetWorldPosition();
    }

    public ITransform GetHipsTransform()
    {
        return humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform;
    }

    public bool GetLocked(HumanBodyBone humanBodyBone)
    {
        // Only the two feet have lock state; any other bone reports unlocked.
        var newtonFootComponent = humanBodyBone switch
        {
            HumanBodyBone.LeftFoot => footGaitAnalyzerComponent.IsLeftFootLocked(),
            HumanBodyBone.RightFoot => footGaitAnalyzerComponent.IsRightFootLocked(),
            _ => false,
        };
        return newtonFootComponent;
    }

    public ITransform GetRootTransform()
    {
        // The rig root is the parent of the hips bone, matching ApplyCalibrationPose.
        return GetHipsTransform().parent;
    }

    public Vector3 GetSensorPosition(SmartsuitMCUSensorType sensorType)
    {
        // The sensor must be in the map with a resolved component; the indexer gives no fallback.
        return imuTransformMap[sensorType].component.GetWorldPosition();
    }

    public ITransform GetTransform(HumanBodyBone humanBodyBone)
    {
        return humanoidComponent.GetBoneEntity(humanBodyBone).transform;
    }

    public void SetHipPosition(Vector3 hipPosition)
    {
        GetHipsTransform().SetWorldPosition(hipPosition);
    }

    public IWorld.PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveLeft(bool ignoreDisconnected = false)
    {
        // Null when the world is not a World or nothing is paired. With ignoreDisconnected, a
        // pairing that is not live is also returned as null. The right-glove, face and coil
        // getters follow the same pattern.
        var component = (entity?.world as World)?.GetPairedSmartgloveLeft(this);

        if (component == null)
        {
            return null;
        }

        if (ignoreDisconnected && !component.IsLive)
        {
            return null;
        }

        return component;
    }

    public bool TryGetPairedSmartgloveLeft(out IWorld.PairedSensorhubDevice<SmartglovesComponent> pairedSensorHubDevice, bool ignoreDisconnected = false)
    {
        pairedSensorHubDevice = GetPairedSmartgloveLeft(ignoreDisconnected);
        return pairedSensorHubDevice != null;
    }

    public bool IsPairedToSmartgloveLeft(bool ignoreDisconnected = false)
    {
        return TryGetPairedSmartgloveLeft(out var _, ignoreDisconnected);
    }

    public IWorld.PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveRight(bool ignoreDisconnected = false)
    {
        var component = (entity?.world as World)?.GetPairedSmartgloveRight(this);

        if (component == null)
        {
            return null;
        }

        if (ignoreDisconnected && !component.IsLive)
        {
            return null;
        }

        return component;
    }

    public bool TryGetPairedSmartgloveRight(out IWorld.PairedSensorhubDevice<SmartglovesComponent> pairedSensorHubDevice, bool ignoreDisconnected = false)
    {
        pairedSensorHubDevice = GetPairedSmartgloveRight(ignoreDisconnected);
        return pairedSensorHubDevice != null;
    }

    public bool IsPairedToSmartgloveRight(bool ignoreDisconnected = false)
    {
        return TryGetPairedSmartgloveRight(out var _, ignoreDisconnected);
    }

    public bool IsPairedToSmartgloves(bool ignoreDisconnected = false)
    {
        return IsPairedToSmartgloveLeft(ignoreDisconnected) || IsPairedToSmartgloveRight(ignoreDisconnected);
    }

    public IWorld.PairedSensorhubDevice<FaceCaptureComponent> GetPairedFaceCapture(bool ignoreDisconnected = false)
    {
        var component = (entity?.world as World)?.GetPairedFaceCapture(this);

        if (component == null)
        {
            return null;
        }

        if (ignoreDisconnected && !component.IsLive)
        {
            return null;
        }

        return component;
    }

    public bool TryGetPairedFaceCapture(out IWorld.PairedSensorhubDevice<FaceCaptureComponent> pairedFaceCapture, bool ignoreDisconnected = false)
    {
        pairedFaceCapture = GetPairedFaceCapture(ignoreDisconnected);
        return pairedFaceCapture != null;
    }

    public bool IsPairedToFaceCapture(bool ignoreDisconnected = false)
    {
        return TryGetPairedFaceCapture(out var _, ignoreDisconnected);
    }

    public bool IsPairedToOnlyGloves(bool ignoreDisconnected = false)
    {
        // True for gloves with no body device of any kind paired.
        return !IsPairedToBodyCapture(ignoreDisconnected) && IsPairedToSmartgloves(ignoreDisconnected);
    }

    public IWorld.PairedSensorhubDevice<CoilProComponent> GetPairedCoilPro(bool ignoreDisconnected = false)
    {
        var component = (entity?.world as World)?.GetPairedCoilPro(this);

        if (component == null)
        {
            return null;
        }

        if (ignoreDisconnected && !component.IsLive)
        {
            return null;
        }

        return component;
    }

    public bool TryGetPairedCoilPro(out IWorld.PairedSensorhubDevice<CoilProComponent> pairedCoilPro, bool ignoreDisconnected = false)
    {
        pairedCoilPro = GetPairedCoilPro(ignoreDisconnected);
        return pairedCoilPro != null;
    }

    public bool IsPairedToCoilPro(bool ignoreDisconnected = false)
    {
        return TryGetPairedCoilPro(out var _, ignoreDisconnected);
    }

    public bool IsPairedToAnySensorHubDevice(bool ignoreDisconnected = false)
    {
        // Face capture is not counted here, and the body check accepts only a suit live action.
        return IsPairedToSmartsuitPro(ignoreDisconnected) || IsPairedToSmartgloves(ignoreDisconnected);
    }

    public bool IsPairedToAnySensorHubDevice(bool ignoreDisconnected, out bool isPairedToSmartsuitPro, out bool isPairedToSmartgloveLeft, out bool isPairedToSmartgloveRight)
    {
        isPairedToSmartsuitPro = IsPairedToSmartsuitPro(ignoreDisconnected);
        isPairedToSmartgloveLeft = IsPairedToSmartgloveLeft(ignoreDisconnected);
        isPairedToSmartgloveRight = IsPairedToSmartgloveRight(ignoreDisconnected);
        // All three flags are evaluated and returned, even after one is already true.
        return isPairedToSmartsuitPro || isPairedToSmartgloveLeft || isPairedToSmartgloveRight;
    }

    public bool IsPairedToAnyDevice(bool ignoreDisconnected = false) =>
        IsPairedToBodyCapture(ignoreDisconnected) ||
        IsPairedToSmartgloveLeft(ignoreDisconnected) ||
        IsPairedToSmartgloveRight(ignoreDisconnected) ||
        IsPairedToFaceCapture(ignoreDisconnected);

    /// <summary>
    /// Checks if this <see cref="EntityComponent"/> is paired to any disconnected input devices - these should be unpaired.
    /// </summary>
    public bool IsPairedToDisconnectedSensorHubDevices() => GetNumberOfPairedSensorHubDevices() > GetNumberOfPairedSensorHubDevices(true);

    /// <summary>
    /// The same four checks as IsPairedToAnyDevice, each returned separately.
    /// </summary>
    public (bool withbody, bool withleftglove, bool withrightglove, bool wihtface) GetPairedStatus(bool ignoreDisconnected = false) => (IsPairedToBodyCapture(ignoreDisconnected), IsPairedToSmartgloveLeft(ignoreDisconnected), IsPairedToSmartgloveRight(ignoreDisconnected), IsPairedToFaceCapture(ignoreDisconnected));

    /// <summary>
    /// Counts at most three: any body device and each glove. Face capture is left out, so it never
    /// affects the disconnected-device check.
    /// </summary>
    public int GetNumberOfPairedSensorHubDevices(bool ignoreDisconnected = false)
    {
        int numberOfDevices = 0;
        if (IsPairedToBodyCapture(ignoreDisconnected)) numberOfDevices++;
        if (IsPairedToSmartgloveLeft(ignoreDisconnected)) numberOfDevices++;
        if (IsPairedToSmartgloveRight(ignoreDisconnected)) numberOfDevices++;
        return numberOfDevices;
    }

    public bool IsUnpairedLiveInputGhost()
    {
        return ghostComponent != null;
    }

    /// <summary>
    /// Checks if this entity is paired to a device sending body tracking data, and will return the <see cref="IWorld"/>s
    /// paired smartsuit entities and device. Will also check if such a device is connected.
    /// </summary>
    public IWorld.PairedSensorhubDevice<BaseLiveInputComponent> GetPairedBodyCapture(bool smartsuitOnly = false, bool ignoreDisconnected = false)
    {
        // Filters apply in order: not paired, then not a suit live action when smartsuitOnly is
        // set, then not live when ignoreDisconnected is set.
        var component = (entity?.world as World)?.GetPairedBodyCapture(this);

        if (component == null)
        {
            return null;
        }

        if (smartsuitOnly && component.liveAction is not SmartsuitProLiveAction)
        {
            return null;
        }

        if (ignoreDisconnected && !component.IsLive)
        {
            return null;
        }

        return component;
    }

    public bool TryGetPairedBodyCapture(out IWorld.PairedSensorhubDevice<BaseLiveInputComponent> pairedSensorHubDevice, bool ignoreDisconnected = false, bool smartsuitOnly = false)
    {
        pairedSensorHubDevice = GetPairedBodyCapture(smartsuitOnly, ignoreDisconnected);
        return pairedSensorHubDevice != null;
    }

    public bool IsPairedToBodyCapture(bool ignoreDisconnected = false)
    {
        // Any body device counts here; IsPairedToSmartsuitPro below narrows it to a suit live
        // action.
        return TryGetPairedBodyCapture(out var _, ignoreDisconnected, false);
    }

    public bool IsPairedToSmartsuitPro(bool ignoreDisconnected = false)
    {
        return TryGetPairedBodyCapture(out var _, ignoreDisconnected, true);
    }
    #region Coil Pro Related

    public bool IsCoilInRange(out bool isTooClose, out bool isTooFarAway, float rangeThresholdModifier = 1f)
    {
        isTooClose = isTooFarAway = false;
        // Without a connected coil, range reports true with both flags false. Otherwise both
        // gloves must be paired, and each side's result and flags are combined.
        if (!CoilProHelper.IsCoilProConnected(this, out _))
            return true;
        var isLeftInRange = GetPairedSmartgloveLeft().device.IsCoilProInRange(out var isLeftTooClose, out var isLeftTooFarAway, rangeThresholdModifier);
        var isRightInRange = GetPairedSmartgloveRight().device.IsCoilProInRange(out var isRightTooClose, out var isRightTooFarAway, rangeThresholdModifier);
        isTooClose = isLeftTooClose || isRightTooClose;
        isTooFarAway = isLeftTooFarAway || isRightTooFarAway;
        return isLeftInRange && isRightInRange;
    }

    public bool IsCoilEmfFlipDecided()
    {
        // Without a connected coil, the flip counts as decided; with one, both gloves must have
        // decided.
        if (!CoilProHelper.IsCoilProConnected(this, out _))
            return true;
        return GetPairedSmartgloveLeft().device.IsCoilProSensorEmfFlipDecided() && GetPairedSmartgloveRight().device.IsCoilProSensorEmfFlipDecided();
    }

    public bool IsCoilEmfSaturated()
    {
        // Without a connected coil, there is no saturation; with one, either glove being saturated
        // is enough.
        if (!CoilProHelper.IsCoilProConnected(this, out _))
            return false;
        return GetPairedSmartgloveLeft().device.IsCoilProSensorEmfSaturated() || GetPairedSmartgloveRight().device.IsCoilProSensorEmfSaturated();
    }

    public bool IsCoilResidualOfMinQuality(CoilResidualQuality quality)
    {
        // Without a connected coil this returns false. With one, each glove's quality must have an
        // enum value no greater than the requested one.
        if (!CoilProHelper.IsCoilProConnected(this, out _))
            return false;
        var leftResidualQuality = CoilProHelper.GetCoilSignalQuality(GetPairedSmartgloveLeft().device);
        var rightResidualQuality = CoilProHelper.GetCoilSignalQuality(GetPairedSmartgloveRight().device);
        return leftResidualQuality <= quality && rightResidualQuality <= quality;
    }

    #endregion
}
