/*
 * Places one bone of a humanoid at a tracker's world position and rotation. The constrained
 * component supplies the humanoid, and the tracker names the bone through AttachmentBone. The pose
 * is applied only while the tracker reports IsDriven. The flag is then cleared, so a reading is
 * applied once until the tracker is marked driven again.
 */
using Entities.Components;
using System;
using Entities.Components.Animation;
using EntityTypes.Animation;
using System.Numerics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Animation.Constraints
{
    [MessagePack.MessagePackObject(false)]
    public class RootTrackerConstraint : ComponentConstraint<NewtonComponent>
    {
        [MessagePack.Key("trackerSource")]
        [ExposedProperty("Tracker Source")]
        public ConstraintComponentReference<TrackerComponent> trackerSource { get; set; } = new ConstraintComponentReference<TrackerComponent>();

        [MessagePack.IgnoreMember]
        public override string FriendlyName => "";
        [MessagePack.IgnoreMember]
        public override int componentCount => 1;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions? options = null)
        {
            var target = constrainedComponent.GetReferencedComponent(animatables)?.humanoidComponent;

            var tracker = trackerSource.GetReferencedComponent(animatables);

            // Nothing happens if the humanoid or the tracker is missing, if the tracker is not
            // driven, or if the bone value is -1.
            if (target != null && tracker != null && tracker.IsDriven && tracker.AttachmentBone != (HumanBodyBone)(-1))
            {
                target.GetBoneEntity(tracker.AttachmentBone).transform.SetWorldPosition(tracker.Position);
                target.GetBoneEntity(tracker.AttachmentBone).transform.SetWorldRotation(tracker.Rotation);
                tracker.IsDriven = false;
            }
        }
    }
}
