/*
 * Drives a humanoid's bones from a skeletal live-input component. For each frame joint whose id
 * the source's bone map resolves to a human bone, the joint's local position and rotation are
 * written to that bone's transform. Execute resolves the humanoid and then the source, records the
 * first failure in an exposed status value, and marks the humanoid's body layer active after Run.
 * DeExecute clears that flag.
 */
using System;
using EntityTypes.Animation;
using Entities.Character;
using Entities.Components;
using Entities.Components.LiveInput;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class SkeletalLiveInputConstraint : ComponentConstraint<HumanoidComponent>
    {
        [IgnoreMember] public override string FriendlyName => "Skeletal Live Input Constraint";

        [Key("skeletalSource")]
        [ExposedProperty("Skeletal Source")]
        public ConstraintComponentReference<SkeletalLiveInputComponent> skeletalSource { get; set; } =
            new ConstraintComponentReference<SkeletalLiveInputComponent>();

        /// <summary>
        /// Slot 0 is the constrained humanoid and slot 1 the skeletal source.
        /// </summary>
        [IgnoreMember] public override int componentCount => 2;

        /// <summary>
        /// Not serialized; holds the outcome of the most recent Execute and starts at OK before the
        /// first run.
        /// </summary>
        [IgnoreMember] [ExposedProperty("Status")]
        private Status _status = Status.OK;

        public enum Status
        {
            OK,
            HUMANOID_NOT_FOUND,
            SKELETAL_COMPONENT_NOT_FOUND,
            BONE_MAP_IS_EMPTY,
            DYNAMIC_FRAME_IS_EMPTY
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, BaseConstraint.ExecutionOptions options = null)
        {
            var humanoidComponent = constrainedComponent.GetReferencedComponent(animatables);

            // These early returns leave the body layer flag as it was.
            if (humanoidComponent == null)
            {
                _status = Status.HUMANOID_NOT_FOUND;
                return;
            }

            var skeletalComponent = skeletalSource.GetReferencedComponent(animatables);

            if (skeletalComponent == null)
            {
                _status = Status.SKELETAL_COMPONENT_NOT_FOUND;
                return;
            }

            // Run may replace OK with BONE_MAP_IS_EMPTY or DYNAMIC_FRAME_IS_EMPTY.
            _status = Status.OK;
            Run(skeletalComponent, humanoidComponent);
            // Set even when Run stopped on an empty bone map or frame.
            humanoidComponent.IsBodyLayerActive = true;
        }

        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            base.DeExecute(animatables);

            var humanoidComponent = constrainedComponent.GetReferencedComponent(animatables);

            if (humanoidComponent != null) humanoidComponent.IsBodyLayerActive = false;
        }

        private void Run(SkeletalLiveInputComponent src, HumanoidComponent humanoid)
        {
            SkeletalBoneMap boneMap = src.boneMap;
            var dynamicFrame = src.dynamicFrame.component;

            // The bone map is checked before the frame, so when both are missing the status reads
            // BONE_MAP_IS_EMPTY.
            if (boneMap == null)
            {
                _status = Status.BONE_MAP_IS_EMPTY;
                return;
            }

            if (dynamicFrame == null)
            {
                _status = Status.DYNAMIC_FRAME_IS_EMPTY;
                return;
            }

            var joints = dynamicFrame.joints;

            for (var i = 0; i < joints.Length; i++)
            {
                var jD = joints[i];

                // Joints with no mapping, and mapped bones the humanoid lacks, are skipped without
                // changing the status.
                if (!boneMap.GetHumanBodyBone(jD.id, out HumanBodyBone bone))
                    continue;

                var tc = humanoid.GetBoneEntity(bone)?.transform;

                if (tc == null)
                    continue;

                // Both values are applied as local transforms, so they are taken relative to each
                // bone's parent.
                tc.SetLocalPosition(jD.position);
                tc.SetLocalRotation(jD.rotation);
            }
        }
    }
}
