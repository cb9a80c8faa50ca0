/*
 * Drives a humanoid from locomotion data whenever the constraint executes. Execute resolves the
 * NewtonComponent, evaluates the shared LocomotionPost at the requested time under a lock, and
 * hands everything to the static Run. Run picks either post-processed or raw hip and foot
 * positions and places the hip bone. Unless raw data is used, it then chooses one foot method:
 * knee-direction smoothing, per-foot or two-foot kinematics, or a full kinematic model solve. The
 * class also acts as a post-processable, building a locomotion post-process layer seeded from the
 * clip's sensor runtime data.
 */
using Entities.Abstractions.Helper;
using Entities.Animation.PropertyAnimatable;
using Entities.Animation.Layers;
using System;
using Jalvorix.Configuration;

namespace Entities.Animation.Constraints
{
	using Serilog;
	using Entities.Helper;
	using EntityMathematics.Extensions;
	using Entities.Components;
	using Entities.Animation;
    using Entities.Components.Animation.IK;
    using Entities.Components.Locomotion;
    using MessagePack;
    using EntityTypes.ExposedDetails.Attributes;
    using Entities.Animation.Layers.PostProcess;
    using EntityTypes.Animation;
    using EntityTypes;
    using Physics;
    using JalvorixCaptureTools.SensorHub.SmartsuitPro;
    using EntityTypes.Color;

    [MessagePackObject]
    public class LocomotionConstraint : ComponentConstraint<NewtonComponent>, IPostProcessable
    {
        [IgnoreMember]
        [ExposedProperty("DEBUG", false)]
        private bool debug;

        /// <summary>
        /// Run reads this flag in two places. With engine version 1 and knee angle smoothing in the
        /// post data, it selects the knee-direction path. With version 2 or higher and
        /// post-processed data, it selects per-foot kinematics that use the smoothed leg angles.
        /// </summary>
        [Key("twist_and_pop_smoothing")]
        [ExposedProperty("Use Twist'N'Pop Smoothing", false)]
        public bool useTwistNPopSmoothing = true;

        /// <summary>
        /// Values of EngineVersion: 1 is the legacy engine, which needs playback; 2 applies live.
        /// </summary>
        public static class LocomotionEngineVersion
        {
            public const int Version1 = 1;
            public const int Version2 = 2;
        }

        /// <summary>
        /// Left at 0 unless set. Run's knee-direction branch needs exactly 1, and its per-foot
        /// angle branch needs 2 or higher, so 0 takes neither. RequirePlayback treats 0 like
        /// version 1.
        /// </summary>
        [Key("engine_version")]
        [ExposedProperty("Locomotion Engine Version", false)]
        public int EngineVersion;

        [Key("drift_fix")]
        [ExposedProperty("Drift Fix", false)]
        public bool AutoDriftFix;

        /// <summary>
        /// Kept as an int and compared against the ordered enum values in Run. At or below
        /// NO_KINEMATIC_TARGET the feet are left alone, ONLY_FOOT uses foot kinematics, and
        /// anything above it uses the full kinematic model. It is not serialized, so each new
        /// instance starts at ONLY_FOOT.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Kinematic style", false)]
        public int Foot_kinematic_style = (int)LocomotionFootKinematicStyle.ONLY_FOOT;

        [IgnoreMember]
        readonly ILogger _logger;

        [IgnoreMember] public override string FriendlyName => "Locomotion";
        [IgnoreMember] public override int componentCount => 1;
        [IgnoreMember] public bool DoProcessing => isConstraintActive;
        [IgnoreMember] public bool PostProcessInclusive => false; // No, we don't.
        [IgnoreMember] public bool RequirePlayback => EngineVersion < 2; // engine version 2 and newer does not require playback, it's directly live applicable.

        /// <summary>
        /// One instance per constraint. Execute evaluates it and Run reads its Post values inside
        /// the same lock, so a concurrent evaluation cannot change the values halfway through a
        /// run.
        /// </summary>
        [IgnoreMember]
        public LocomotionPost _locomotionPost = new LocomotionPost();

        public LocomotionConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<LocomotionConstraint>();
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, BaseConstraint.ExecutionOptions options)
        {
            // Without options there is no time to evaluate the post data at.
            if (options is null)
                return;
            // forceExecute runs the constraint even when it is inactive.
            if (!options.forceExecute)
            {
                if (!isConstraintActive)
                    return;
            }

            var newton = constrainedComponent.GetReferencedComponent(animatables);
            if (newton == null)
            {
                _logger.Verbose("LocomotionIKConstraint.constrainedComponent: Could not find component " +
                constrainedComponent.fullPath + " for Constraint.");
                return;
            }

            lock (_locomotionPost)
            {
                _locomotionPost.EvaluateAllProperties(options.time);
                // Passes !isLive as the Post flag, so post-processed positions can only be chosen
                // outside live mode.
                LocomotionConstraint.Run(newton, _locomotionPost, useTwistNPopSmoothing, Foot_kinematic_style, !options.isLive, EngineVersion, debug);               
            }
        }

        /// <summary>
        /// Static, so every instance and every call to Run appends its hip position to the same
        /// trail with capacity 200.
        /// </summary>
        private static Trail _trail = new Trail(200);

        /// <summary>
        /// ik carries the foot kinematic style value and Post allows post-processed data. Positions
        /// are taken in the space of the hip's parent, and a missing locomotion component returns
        /// before anything moves.
        /// </summary>
        public static void Run(NewtonComponent newtonComponent, LocomotionPost locomotionPost, bool useTwistNPopSmoothing, int ik, bool Post, int engineVersion, bool debug)
        {
            var loco = newtonComponent.locomotionComponent;
            if (loco == null) return;

            // Post data is used only when Post is set, the post data has a body position and raw
            // data is not requested. Otherwise the hip and foot targets come straight from the
            // locomotion component.
            bool IsPostProcessed = Post && locomotionPost.HasBodyPosition() && loco.UseRawLocomotionData == false;

            var hipPosition = IsPostProcessed ? (System.Numerics.Vector3)locomotionPost.bodyPositionPost : loco.bodyPosition;
            var leftFoot = IsPostProcessed ? (System.Numerics.Vector3)locomotionPost.leftFootIKPositionPost : loco.leftFootIKTargetPosition;
            var rightFoot = IsPostProcessed ? (System.Numerics.Vector3)locomotionPost.rightFootIKPositionPost : loco.rightFootIKTargetPosition;

            _trail.Add(hipPosition);

            var hipEntity = newtonComponent.humanoidComponent.GetBoneEntity(HumanBodyBone.HIP);
            // The hip is set in local space, and the foot targets are later mapped through the hip
            // parent's TransformPoint, so all three positions share that parent's space.
            hipEntity.transform.localPosition = hipPosition;

            var originRoot = hipEntity.parent.transform;
            // With raw locomotion data only the hip moves, and the foot targets are used only for
            // the debug crosses.
            if (loco.UseRawLocomotionData == false)
            {
                if (useTwistNPopSmoothing && locomotionPost.HasKneeAngleSmoothing() && engineVersion == 1)
                {
                    // The root's yaw is added to each smoothed leg twist. For example, a yaw of 90
                    // and a left twist of 15 give a left knee direction of 105.
                    var currentHipYaw = originRoot.rotation.ToEuler().Y;

                    newtonComponent.locomotionComponent.ApplyKneeDirectionNow(
                        originRoot,
                        leftFoot,
                        rightFoot,
                        currentHipYaw + (float)locomotionPost.leftLegTwistPost,
                        currentHipYaw + (float)locomotionPost.rightLegTwistPost,
                        (float)locomotionPost.leftLegAnglePost,
                        (float)locomotionPost.rightLegAnglePost);

                }
                else if (ik > (int)LocomotionFootKinematicStyle.NO_KINEMATIC_TARGET)
                {
                    if (ik == (int)LocomotionFootKinematicStyle.ONLY_FOOT)
                    {
                        // All conditions must hold, including smoothed angle layers on both legs.
                        // Each foot is then placed with its own leg angle, and any missing
                        // condition falls back to the plain two-foot call.
                        if(IsPostProcessed & useTwistNPopSmoothing & engineVersion >= 2 && locomotionPost.rightLegAnglePost.HasLayers() && locomotionPost.leftLegAnglePost.HasLayers())
                        {
                            newtonComponent.locomotionComponent.ApplyKinematicOnFoot(true, originRoot.TransformPoint(rightFoot), (float)locomotionPost.rightLegAnglePost);
                            newtonComponent.locomotionComponent.ApplyKinematicOnFoot(false, originRoot.TransformPoint(leftFoot), (float)locomotionPost.leftLegAnglePost);
                        }
                        else
                        {
                            newtonComponent.locomotionComponent.ApplyKinematics(originRoot.TransformPoint(leftFoot), originRoot.TransformPoint(rightFoot));
                        }
                    }
                    else if (ik > (int)LocomotionFootKinematicStyle.ONLY_FOOT)
                    {
                        var leftFootTransform = newtonComponent.humanoidComponent.GetBoneEntity(HumanBodyBone.LeftFoot).transform;
                        var rightFootTransform = newtonComponent.humanoidComponent.GetBoneEntity(HumanBodyBone.RightFoot).transform;

                        // Created on the first call that reaches this style and reused afterwards.
                        var kinematicModelComponent = newtonComponent.GetOrAddIfNotExistKinematicModel();

                        // To ensure we start from the correct pose.
                        kinematicModelComponent.SnapRigToSkeleton();

                        // Each target keeps its foot's current world rotation, so the solve only
                        // moves the feet toward their positions. Solve must run before
                        // ApplyTransformations writes the result back to the bones.
                        kinematicModelComponent.SetTargetPositionAndRotation(leftFootTransform, leftFoot, leftFootTransform.GetWorldRotation(), true, true);
                        kinematicModelComponent.SetTargetPositionAndRotation(rightFootTransform, rightFoot, rightFootTransform.GetWorldRotation(), true, true);
                        kinematicModelComponent.Solve();
                        kinematicModelComponent.ApplyTransformations();
                    }
                }
            }

            if (debug)
            {
                // A cross of size 0.1 marks each locked foot, blue for the left foot and green for
                // the right.
                if (newtonComponent.locomotionComponent.footGaitAnalyzerComponent.IsLeftFootLocked()) Helper.EntityGizmoShapes.Cross("", leftFoot.ComposeMatrix(), .1f, new System.Numerics.Vector4(.25f, .25f, 1f, 1f));
                if (newtonComponent.locomotionComponent.footGaitAnalyzerComponent.IsRightFootLocked()) Helper.EntityGizmoShapes.Cross("", rightFoot.ComposeMatrix(), .1f, new System.Numerics.Vector4(.25f, 1f, .25f, 1f));

                DrawCalibrationPose(newtonComponent);
            }
        }

        private static void DrawCalibrationPose(NewtonComponent newton)
        {
            // Covers every bone value below LAST_BONE and draws a labelled pivot only for bones
            // that have a calibration-pose transform.
            for (int i = 0; i < (int)HumanBodyBone.LAST_BONE; i++)
            {
                Transform t = newton.GetCalibrationPoseTransform((HumanBodyBone)i);
                if (t != null)
                    Helper.EntityGizmoShapes.Pivot(((HumanBodyBone)i).ToString(), t.localToWorldMatrix, 0.2f, EntityTypes.Color.Color.white);
            }
        }
        public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger)
        {
            // The clip is cast to ActorClip before being passed on, and GetInitialRuntimeData
            // reads sensorBodyModelRuntimeData from that cast result directly.
            return new PostProcessLocomotionLayer(logger, this, parentClip as ActorClip, targetlayer, GetInitialRuntimeData(parentClip as ActorClip));
        }

        internal SensorBodyModelRuntimeData GetInitialRuntimeData(ActorClip actorClip)
        {
            return actorClip.sensorBodyModelRuntimeData;
        }

        public void ExecutePostprocess(ReadOnlySpan<BaseAnimatableReference> actionObjects)
        {            
        }
    }
}
