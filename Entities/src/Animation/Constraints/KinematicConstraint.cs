/*
 * Declares a serializable constraint over a list of transform components. Execute walks each
 * constrained index, resolves its reference against the given animatables and looks the referenced
 * component up as a transform.
 */
using Entities.Animation.PropertyAnimatable;
using System;

namespace Entities.Animation.Constraints
{
    using Components;
    using MessagePack;

    [MessagePackObject]
    public class KinematicConstraint : MultiComponentConstraint<TransformComponent>
    {
        [IgnoreMember] public override string FriendlyName => "Kinematic";
        /// <summary>
        /// Follows the constrained component list, so Execute visits indices 0 to Count - 1 and
        /// skips any index whose reference lookup fails.
        /// </summary>
        [IgnoreMember] public override int componentCount => constrainedComponents.Count;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            for (int i = 0; i < componentCount; i++)
            {
                if (TryGetConstraintComponentReferenceByIndex(i, out IConstraintComponentReference reference))
                {
                    _ = reference.GetReferencedEntityComponent(animatables) as TransformComponent;
                }
            }
        }
    }
}
