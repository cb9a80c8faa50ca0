/*
 * Pins a humanoid's feet to stored world targets by solving the pelvis first and then each leg.
 * Execute shifts the stored foot positions by how far the root has moved from RootPosition.
 * HipPull then moves and turns the hips so both feet can be reached, and unless DEBUG is set,
 * Kinematic bends each leg toward its target. HipPull treats left foot, both leg joints and right
 * foot as one chain and relaxes it back and forth at fixed segment lengths, then spreads the
 * pelvis turn up the spine below the unchanged chest. DeExecute restores hips and legs from the
 * reference pose.
 */
using System;
using System.Numerics;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Serilog;
using EntityTypes.Animation;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Runtime.CompilerServices;
using EntityMathematics.Extensions;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Constraints
{
    public class FootKinematicConstraint : ComponentConstraint<HumanoidComponent>, IPostProcessable
    {
        #region Global Settings Properties
        /// <summary>
        /// Execute adds the root's current offset from this position to both foot targets, so the
        /// targets travel with the root.
        /// </summary>
        [ExposedProperty("RootPosition")]
        [IgnoreMember]
        public Vector3 RootPosition;
        [ExposedProperty("RootRotation")]
        [IgnoreMember]
        public Quaternion RootRotation;
        [IgnoreMember]
        public Vector3 hipPosition;
        [ExposedProperty("LeftFootPosition")]
        [IgnoreMember]
        public Vector3 LeftFootPosition;
        [IgnoreMember]
        public Vector3 LeftFootOrientation;
        [ExposedProperty("RightFootPosition")]
        [IgnoreMember]
        public Vector3 RightFootPosition;
        [IgnoreMember]
        public Vector3 RightFootOrientation;

        [ExposedProperty("DEBUG")]
        [IgnoreMember]
        public bool DEBUG;

        [IgnoreMember]
        public bool isPostProcessing;

        /// <summary>
        /// Subtracted from the hip's local Y at the start of every Execute call; 0 skips the shift.
        /// </summary>
        [ExposedProperty("DEBUG_PrePullDown")]
        [IgnoreMember]
        public float PrePullDown = 0.08f;

        /// <summary>
        /// When set, each HipPull iteration discards any hip movement that does not lie along the
        /// hip-to-neck axis.
        /// </summary>
        [ExposedProperty("DEBUG_AxisConstraint")]
        [IgnoreMember]
        public bool HipAxisConstraint = false;

        #endregion
        [IgnoreMember]
        public override string FriendlyName
        {
            get { return "Foot Kinimatic"; }
        }

        [IgnoreMember]
        public override int componentCount
        {
            get { return 1; }
        }
        [IgnoreMember]
        public bool DoProcessing { get { return isConstraintActive; } }
        [IgnoreMember]
        public bool PostProcessInclusive { get { return false; } }

        [IgnoreMember]
        public bool RequirePlayback { get { return true; } }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            var humanoid = constrainedComponent.GetReferencedComponent(animatables);
            if (humanoid == null)
                return;

            if (isPostProcessing)
            {
                return;
            }

            // The shift is added on every call, not set once: with the default 0.08, a hip at
            // local Y 1.0 becomes 0.92 before the chain is measured.
            if(PrePullDown != 0)
                humanoid.hip.entity.transform.localPosition += new Vector3(0, -PrePullDown, 0);

            var hipTransform = humanoid.entity.root.transform;
            // Worked example: RootPosition (0,0,0), root now at (1,0,0) and LeftFootPosition
            // (0.2,0,0) give a left target of (1.2,0,0).
            var leftFootTarget = LeftFootPosition + (hipTransform.position - RootPosition);
            var rightFootTarget = RightFootPosition + (hipTransform.position - RootPosition);

            var hipAxis = humanoid.neck.entity.transform.position - humanoid.hip.entity.transform.position;

            HipPull(humanoid, leftFootTarget, rightFootTarget, hipAxis);

            // DEBUG leaves only the hip solve applied, with no leg bending.
            if (DEBUG)
                return;

            Kinematic(
                humanoid,
                HumanBodyBone.LeftFoot,
                HumanBodyBone.LeftLowerLeg,
                leftFootTarget,
                LeftFootOrientation,
                enforcement);

            Kinematic(
                humanoid,
                HumanBodyBone.RightFoot,
                HumanBodyBone.RightLowerLeg,
                rightFootTarget,
                RightFootOrientation,
                enforcement);
        }

        public static void HipPose(HumanoidComponent humanoidComponent, Vector3 hipposition, float level, float blend)
        {
            humanoidComponent.hip.entity.transform.position = hipposition;
        }

        /// <summary>
        /// Uses the end bone's parent and grandparent as the chain and poses them so the end
        /// reaches the position. The end bone's world rotation is read before solving and written
        /// back afterwards, so the foot keeps its facing while the leg bends.
        /// </summary>
        public static void Kinematic(HumanoidComponent humanoidComponent, HumanBodyBone EndBone, HumanBodyBone chainRoot, Vector3 position, Vector3 orientation, float enforcement)
        {
            Entity end = humanoidComponent.GetBoneEntity(EndBone);

            end.transform.UnFreezeInternalUpdate();

            Limp limp = new Limp(
                end.parent.parent.transform,
                end.parent.transform,
                end.transform,
                Vector3.UnitY);

            var orientationGoal = limp.end.rotation;

            KinematicStatic.QuickPose(limp, position);

            end.transform.rotation = orientationGoal;
        }

        /// <summary>
        /// Each call creates a new post-process layer with fresh runtime data, bound to this
        /// constraint.
        /// </summary>
        public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger)
        {
            return new FootKinematicPostProcessLayer(logger, this, parentClip, targetlayer,FootKinematicPostProcessLayer.NewRuntimeData());
        }

        /// <summary>
        /// Solves a six-joint chain: left foot, left knee, left hip, right hip, right knee, right
        /// foot.
        /// </summary>
        internal void HipPull(HumanoidComponent humanoid, Vector3 leftfoottarget, Vector3 rightfoottarget, Vector3 hipAxisConstraint)
        {
            Vector3[] joints = new Vector3[]
            {
                humanoid.leftfoot.entity.transform.position,
                humanoid.leftlowerleg.entity.transform.position,
                humanoid.leftupperleg.entity.transform.position,
                humanoid.rightupperleg.entity.transform.position,
                humanoid.rightlowerleg.entity.transform.position,
                humanoid.rightfoot.entity.transform.position,
            };

            // Lengths come from the current pose, so bone lengths and hip width are preserved;
            // entry k is the distance between joints k and k+1.
            float[] limbLengths = new float[]
            {
                (joints[1] - joints[0]).Magnitude(),
                (joints[2] - joints[1]).Magnitude(),
                (joints[3] - joints[2]).Magnitude(),
                (joints[4] - joints[3]).Magnitude(),
                (joints[5] - joints[4]).Magnitude(),
            };

            // The starting hip midpoint and left-to-right hip vector stay fixed across all six
            // iterations.
            var originalhipPosition = (joints[2] + joints[3]) * 0.5f;

            var hipDirection = joints[3] - joints[2];
            float lerp = 0.66f;

            for (int i = 0; i < 6; i++)
            {
                // Backward pass: pin the right foot, then walk down to joint 1, placing each joint
                // at its stored length from the next one. Joint 0 waits for the forward pass.
                joints[5] = rightfoottarget;
                for (int j = joints.Length - 2; j > 0; j--)
                {
                    var dir = joints[j] - joints[j + 1];

                    // At the left hip, the direction is weighted 0.66 toward the original
                    // right-to-left hip vector, which keeps the pelvis segment close to its
                    // starting orientation.
                    if (j == 2)
                    {
                        dir = Vector3.Lerp(dir, -hipDirection, lerp);
                    }

                    joints[j] = joints[j + 1] + Vector3.Normalize(dir) * limbLengths[j];
                }

                // Forward pass: pin the left foot and walk up to joint 4; the right foot is pinned
                // again in the next iteration.
                joints[0] = leftfoottarget;
                for (int j = 1; j < joints.Length - 1; j++)
                {
                    var dir = joints[j] - joints[j - 1];
                    if (j == 3)
                    {
                        dir = Vector3.Lerp(dir, hipDirection, lerp);
                    }

                    joints[j] = joints[j - 1] + Vector3.Normalize(dir) * limbLengths[j - 1];
                }

                // Moves both hip joints by the projection of the midpoint's offset onto the axis,
                // minus the offset itself.
                if (HipAxisConstraint)
                {
                    var hipPosition = (joints[2] + joints[3]) * 0.5f - originalhipPosition;
                    var correction = (hipPosition.Project(hipAxisConstraint)) - hipPosition;
                    joints[2] += correction;
                    joints[3] += correction;
                }
            }

            var newhipPosition = (joints[2] + joints[3]) * 0.5f;
            var hipDir = joints[3] - joints[2];

            // Turns the original hip vector onto the solved one and is applied on top of the hip's
            // current world rotation.
            Quaternion hipRotation = hipDirection.FromToRotation(hipDir);

            TransformComponent hip = humanoid.hip.entity.transform;
            TransformComponent chest = humanoid.chest.entity.transform;

            // Saved before the hip changes and written back afterwards, so the chest ends with its
            // pre-solve world rotation.
            Quaternion chestRotation = chest.rotation;
            

            Quaternion originalhip = hipRotation * hip.rotation;

            hip.position = newhipPosition;
            hip.rotation = originalhip;

            chest.rotation = chestRotation;



            TransformComponent spine = humanoid.spine.entity.transform;
            TransformComponent spine2 = humanoid.spine2.entity.transform;
            TransformComponent spine3 = humanoid.spine3.entity.transform;

            // The hip rotation is turned 180 degrees about Z, and spine, spine2 and spine3 are
            // blended from it toward the chest at 0.33, 0.66 and 0.95.
            Quaternion flippedhip = originalhip * NumericsExtension.Euler(0, 0, 180);

            spine.rotation = Quaternion.Lerp(flippedhip, chestRotation, 0.33f);
            spine2.rotation = Quaternion.Lerp(flippedhip, chestRotation, 0.66f);
            spine3.rotation = Quaternion.Lerp(flippedhip, chestRotation, 0.95f);
            // Written again after the spine bones change, so the chest keeps its saved world
            // rotation.
            chest.rotation = chestRotation;
        }

        /// <summary>
        /// Resets only the hips and the upper and lower legs, then the hip's local position. It
        /// does nothing if the humanoid or reference pose is missing, and bones without an entity
        /// keep their rotation.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            base.DeExecute(animatables);

            HumanoidComponent humanoidComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (humanoidComponent == null)
                return;

            HumanBodyBone[] bones = new[]
            {
                HumanBodyBone.Hips,
                HumanBodyBone.LeftUpperLeg,
                HumanBodyBone.LeftLowerLeg,
                HumanBodyBone.RightUpperLeg,
                HumanBodyBone.RightLowerLeg,
            };

            var ReferencePose = humanoidComponent.referencePose;
            if (ReferencePose == null)
                return;

            for (int i = 0; i < bones.Length; i++)
            {
                var entity = humanoidComponent.GetBoneEntity(bones[i]);
                if (entity != null)
                    entity.transform.localRotation = ReferencePose.GetRotation(bones[i]);
            }
            humanoidComponent.GetBoneEntity(bones[0]).transform.localPosition = ReferencePose.HipPosition;
        }
    }
}
