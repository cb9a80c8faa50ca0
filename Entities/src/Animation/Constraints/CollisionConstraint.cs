/*
 * Collects a collider for each referenced transform, adding a capsule to any bone that has none,
 * and passes all of them together to Collision.SolveCollisions with a fixed argument of 10.
 * Indices that the reference lookup rejects are skipped.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Components;
using Entities.Components.Physics;
using Entities.Physics;
using EntityMathematics.Extensions;
using MessagePack;

namespace Entities.Animation.Constraints
{
    public class CollisionConstraint : MultiComponentConstraint<TransformComponent>
    {
        [IgnoreMember] public override string FriendlyName  => "Collision Constraint";

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            List<ICollider> Colliders = new List<ICollider>();
            // Runs over componentCount indices; the count and index mapping come from the base
            // class.
            for (int i = 0; i < componentCount; i++)
            {
                if (!TryGetConstraintComponentReferenceByIndex(i, out var cr))
                    continue;
                var target = cr.GetReferencedEntityComponent(animatables) as TransformComponent;
                ICollider collider =  target.entity.GetComponentWithInterface<ICollider>();
                // A bone with no collider gets a thin capsule, created once, running from the bone
                // to its first child; an end bone, with no child, gets one of no length.
                if (collider == null)
                {
                    var capsule = target.entity.AddComponent<CapsuleColliderComponent>();
                    // Offset of the first child in the bone's local space, which sets both the
                    // capsule's length and its centre.
                    var wat = target.childCount > 0 ? target.GetChild(0).localPosition : Vector3.Zero;
                    capsule.Center = wat / 2;
                    capsule.Radius = 0.008f;
                    // For a child at (0, 0.3, 0) this gives a height of 0.3 and a centre of (0,
                    // 0.15, 0).
                    capsule.Height = wat.Magnitude();
                    capsule.Direction = 1;
                    collider = capsule;
                }
                Colliders.Add(collider);
            }
            Collision.SolveCollisions(Colliders.ToArray(), 10);
        }
    }
}
