/*
 * Applies exposed legacy locomotion targets to a humanoid. The hip and foot positions are given
 * relative to the hip's parent. Execute rotates and offsets them into world space, moves the hip
 * there, and pulls each foot toward its target with a chain solve blended by height and
 * enforcement. Nothing runs while post-processing, and DEBUG stops after the hip is placed. The
 * class also supplies a legacy post-process layer with fresh runtime data.
 */
using System;
using System.Numerics;
using Entities.Animation.PropertyAnimatable;
using Serilog;

namespace Entities.Animation.Constraints
{
    using Components;
    using JalvorixCaptureTools.SensorHub.SmartsuitPro;
    using MessagePack;
    using EntityTypes.Animation;
    using EntityTypes.ExposedDetails.Attributes;
    using Layers;
    using EntityMathematics.Extensions;
    using Entities.Animation.Layers.PostProcess;
    using Physics;

    public class LocomotionLegacyConstraint : ComponentConstraint<HumanoidComponent>, IPostProcessable
    {
        [IgnoreMember]
        [ExposedProperty("Hip Position")]
        public Vector3 hipPosition;

        [IgnoreMember]
        [ExposedProperty("LeftFootPosition")]
        public Vector3 LeftFootPosition;

        [IgnoreMember]
        [ExposedProperty("LeftFootOrientation")]
        public Vector3 LeftFootOrientation;

        [IgnoreMember]
        [ExposedProperty("RightFootPosition")]
        public Vector3 RightFootPosition;

        [IgnoreMember]
        [ExposedProperty("RightFootOrientation")]
        public Vector3 RightFootOrientation;

        [IgnoreMember]
        [ExposedProperty("DEBUG")]
        public bool DEBUG;
        
        [IgnoreMember] public override string FriendlyName => "Locomotion Legacy";
        [IgnoreMember] public override int componentCount => 1;
        [IgnoreMember] public bool DoProcessing => isConstraintActive;
        [IgnoreMember] public bool PostProcessInclusive => false; // No, we don't.
        /// <summary>
        /// Set from outside. While true, Execute returns before touching any bone.
        /// </summary>
        [IgnoreMember] public bool isPostProcessing { get; set; }
        [IgnoreMember] public bool RequirePlayback => true; // Engine version 1 patches will be only applicable on playback

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, BaseConstraint.ExecutionOptions options)
        {
            var humanoidComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (humanoidComponent == null)
                return;

            if (isPostProcessing) // This doesn't work with your current postprocess implementation, because clip.evaluate will run backtothefuture
                return;

            var humanoidTransform = humanoidComponent.hip.entity.transform.parent;
            // Local to world: rotate by the parent's rotation, then add its position. For example,
            // an unrotated parent at (0, 0, 1) and a hip of (0, 1, 0) give (0, 1, 1).
            Vector3 hipWorld = humanoidTransform.rotation.MultiplyWithVector(hipPosition) + humanoidTransform.position;
            Vector3 leftWorld = humanoidTransform.rotation.MultiplyWithVector(LeftFootPosition) + humanoidTransform.position;
            Vector3 rightWorld = humanoidTransform.rotation.MultiplyWithVector(RightFootPosition) + humanoidTransform.position;

            HipPose(humanoidComponent, hipWorld, 0.0f, enforcement);

            if (DEBUG)
                return;

            // enforcement scales how strongly each foot is pulled toward its target.
            Kinematic(humanoidComponent, HumanBodyBone.LeftFoot, HumanBodyBone.LeftUpperLeg, leftWorld, LeftFootOrientation, enforcement);
            Kinematic(humanoidComponent, HumanBodyBone.RightFoot, HumanBodyBone.RightUpperLeg, rightWorld, RightFootOrientation, enforcement);
        }

        /// <summary>
        /// Only the world position is set, and level and blend do not affect the result.
        /// </summary>
        public static void HipPose(HumanoidComponent humanoidComponent, Vector3 hipposition, float level, float blend)
        {
            humanoidComponent.hip.entity.transform.position = hipposition;
        }

        public static void Kinematic(
            HumanoidComponent humanoidComponent,
            HumanBodyBone EndBone,
            HumanBodyBone chainRoot,
            Vector3 position,
            Vector3 orientation,
            float enforcement
        )
        {
            // Computed before Y is zeroed, so the blend fades with target height. With enforcement
            // 1, a target Y of 0 gives 1, Y 0.25 gives 0.75, Y 1 gives 0, and Y above 1 goes
            // negative.
            float blend = (1 - position.Y) * enforcement;

            // When actually doing kinematics on the Y level, a lot of jankyness coming with the legacy solver. This being caused by "enforcment above 1 allowed"
            position.Y = 0;

            Entity EndEntity = humanoidComponent.GetBoneEntity(EndBone);
            // Unfrozen before reading the foot's current position and rotation for the blend
            // start.
            EndEntity.transform.UnFreezeInternalUpdate();

            var currentFootPosition = EndEntity.transform.position;
            var currentRotation = EndEntity.transform.rotation;

            // For now, instead of making a specific solver for legs, the general SensorSuitPro solver will be used.
            var chain = new Limp(
                EndEntity.parent.parent.transform,
                EndEntity.parent.transform,
                EndEntity.transform,
                Vector3.UnitY,
                false);
            
            ICollider ICollider = EndEntity.GetComponentWithInterface<ICollider>();

            if(ICollider != null)
            {
                // These are offsets from the foot origin to the collider's lowest point and to its
                // box centre. The assignment puts the collider bottom at the target height and its
                // centre over the target X and Z. For example, a lowest point 0.08 below the
                // origin gives an assigned Y of 0.08.
                var footbottom = ICollider.LowestPoint() - currentFootPosition;
                var footcenter = ICollider.GetAABB().Center - currentFootPosition;

                var positionAssignment = new Vector3(position.X - footcenter.X, position.Y - footbottom.Y, position.Z - footcenter.Z);
                
                // The start height is raised to the target when it is below it, so the blend never
                // pulls the foot downward from below the target.
                if (currentFootPosition.Y < positionAssignment.Y)
                    currentFootPosition.Y = positionAssignment.Y;

                KinematicStatic.QuickPose(chain, Vector3.Lerp(currentFootPosition, positionAssignment, blend));
                // The solve may turn the foot, so its pre-solve rotation is put back and only the
                // position changes.
                EndEntity.transform.rotation = currentRotation;
            }
            else
            {
                // Without a collider, the same raise-and-blend is done against the raw target,
                // with the foot origin on the ground plane.
                if (currentFootPosition.Y < position.Y)
                    currentFootPosition.Y = position.Y;

                KinematicStatic.QuickPose(chain, Vector3.Lerp(currentFootPosition, position, blend));
                EndEntity.transform.rotation = currentRotation;
            }
        }

        /// <summary>
        /// Returns the arc length swept by rolling through the angle between start and end, along
        /// an axis perpendicular to UnitY. The angle is converted with DEG2RAG, and for 90 degrees
        /// with radius 0.1 the length is about 0.157. An angle at or below float.Epsilon gives
        /// zero.
        /// </summary>
        private static Vector3 RollTranslation(Vector3 start, Vector3 end, float radius)
        {
            var angle = start.Angle(end);
            if (angle > float.Epsilon)
            {
                Vector3 axe = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, Vector3.Cross(start, end)));
                float theta = angle * NumericsExtension.DEG2RAG;
                float s = theta * radius;
                return axe * s;
            }

            return Vector3.Zero;
        }

        public BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger)
        {
            // The layer gets newly created legacy runtime data rather than data read from the
            // clip.
            return new LocomotionLegacyPostProcessLayer(logger, this, parentClip, targetlayer, BasePostProcessLocomotionLayer<LocomotionLegacyRuntimeData>.NewRuntimeData());
        }
    }
}
