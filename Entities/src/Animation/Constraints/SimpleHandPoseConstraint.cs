using System;
using System.Numerics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using MessagePack;
namespace Entities.Animation.Constraints {
    /// <summary>
    /// Overwrites both hands every frame with a fixed, lightly curled grip, regardless of live
    /// finger input.
    /// </summary>
    public class SimpleHandPoseConstraint : ComponentConstraint<NewtonComponent> {
        [MessagePack.IgnoreMember] public override string FriendlyName => "Simple Hand Pose";
        [MessagePack.IgnoreMember] public override int componentCount => 1;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, BaseConstraint.ExecutionOptions options = null) {
            NewtonComponent source = constrainedComponent.GetReferencedComponent(animatables);
            if (source == null)
                return;

            if (source.humanoidComponent == null) 
                return;

            // Both hands use the same enforcement value as the blend argument, which PoseHand
            // itself never reads.
            PoseHand(source.humanoidComponent, true, enforcement);
            PoseHand(source.humanoidComponent, false, enforcement);
        }

        internal static void PoseHand(HumanoidComponent humanoid, bool isRight, float blend) {
            // mirror flips the sideways and roll signs so the left hand is a mirror image of the
            // right.
            float mirror = isRight ? 1 : -1;
            // The left-hand finger roots sit one index below the matching right-hand roots, so
            // slot is subtracted from each base index.
            int slot = isRight ? 0 : 1;

            // Retrieve the humanoid hand.
            TransformComponent Hand = humanoid.GetBoneEntity(isRight ? HumanBodyBone.RightHand : HumanBodyBone.LeftHand).transform;
            // Copy the rotation as to not be affected by the fingers curl.
            Quaternion prevWorldRot = Hand.rotation;
            // Moved the fingers to a Neutral Position.
            SmartGlovesNewtonRelations.PoseFingersInHand(humanoid, isRight, 0, false);
            // Rotate the Hand to its original position.
            Hand.SetWorldRotation(prevWorldRot);

            // Note bones indices can be found in HumanBodyBone 
            CurlFinger(humanoid, (HumanBodyBone)(24 - slot), -0.1f, -0.1f * mirror, 0.2f * -mirror);
            // Index through little finger; the later fingers splay progressively more to the side
            // and roll more.
            CurlFinger(humanoid, (HumanBodyBone)(32 - slot), -0.2f, -0.02f * mirror, 0);
            CurlFinger(humanoid, (HumanBodyBone)(40 - slot), -0.2f, 0.06f * mirror, 0);
            CurlFinger(humanoid, (HumanBodyBone)(48 - slot), -0.2f, 0.1f * mirror, 0.06f * mirror);
            CurlFinger(humanoid, (HumanBodyBone)(56 - slot), -0.2f, 0.1f * mirror, 0.12f * mirror);
        }
        
        /// <summary>
        /// Curls a finger by rotating its root and the two following joints,
        /// on top of their current rotations.
        /// </summary>
        /// <param name="humanoid">the humanoid containing the hand</param>
        /// <param name="FingerRoot">the root bone of the finger</param>
        /// <param name="curl">curl amount, applied to every joint</param>
        /// <param name="side">sideways amount, applied to the root</param>
        /// <param name="roll">roll amount, applied to the root</param>
        private static void CurlFinger(HumanoidComponent humanoid, HumanBodyBone FingerRoot, float curl, float side = 0, float roll = 0) {
            TransformComponent root = humanoid.GetBoneEntity(FingerRoot).transform;
            // Assumes each finger has at least two descendant bones along child 0; a shorter chain
            // would fail here.
            TransformComponent top = root.GetChild(0);
            TransformComponent bottom = top.GetChild(0);
            // Each rotation is multiplied on the right, stacking on the neutral pose; the factor
            // 90 maps an amount of 1 to 90, so -0.2 gives -18.
            root.rotation = root.rotation * NumericsExtension.Euler(90 * curl, 90 * roll, 90 * side);
            top.rotation = top.rotation * NumericsExtension.Euler(90 * curl, 0,0);
            bottom.rotation = bottom.rotation * NumericsExtension.Euler(90 * curl, 0,0);
        }
    }
}
