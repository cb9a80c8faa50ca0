/*
 * Moves the humanoid's hips so that the body stays at a fixed point in the newton entity's own
 * space, like walking in place on a treadmill. Run offsets the target Position by the centre of
 * mass relative to the hips, when enabled. Unless vertical locking is on, it replaces the target
 * height with one derived from the lowest bone mesh collider point. Finally, the hips' world
 * position is blended toward the target by the enforcement weight.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;
using Entities.Components;
using System.Numerics;
using Entities.Components.Physics;
using Entities.Physics;
using EntityTypes;
using EntityTypes.Animation;
using MessagePack;
using EntityMathematics.Extensions;
using System.Collections.Generic;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public class TreadmillConstraint : ComponentConstraint<NewtonComponent>
    {
        [IgnoreMember]
        public override string FriendlyName => "Treadmill";
        [Key("position")]
        [ExposedProperty("Position", false, false)]
        public Vector3 Position = new Vector3(0, 1f, 0);
        [Key("lockVertical")]
        [ExposedProperty("Lock vertical", false, false)]
        public bool LockVertical = false;
        [Key("useCOM")]
        [ExposedProperty("Use Center of Mass", false, false)]
        public bool UseCenterOfMass = true;
        public static bool showDebug = false;
        [IgnoreMember]
        public override int componentCount => 1;


        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, BaseConstraint.ExecutionOptions options = null)
        {
            // Zero or negative enforcement skips the whole constraint.
            if (enforcement <= 0) return;
            var newton = constrainedComponent.GetReferencedComponent(animatables);
            if (newton != null)
            {
                Run(newton, Position, LockVertical, UseCenterOfMass, enforcement);
            }
        }

        public static void Run(NewtonComponent newton, Vector3 modelposition, bool LockVertical, bool useCOM, float weight)
        {
            TransformComponent rootTransform = newton.humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform;
                
            var modelSpaceRoot = rootTransform.position;
            // The centre of mass offset from the hips is converted into the newton's local space.
            // Subtracting it from Position puts the centre of mass, not the hips, at Position. For
            // example, Position (0,1,0) with an offset of (0.1,0.05,0) gives a target of
            // (-0.1,0.95,0).
            Vector3 modelSpaceCenterOfMass = useCOM ? newton.GetCenterOfMass() - modelSpaceRoot : Vector3.Zero;

            var newtonTransform = newton.entity.transform;
            modelSpaceCenterOfMass = newtonTransform.InverseTransformVector(modelSpaceCenterOfMass);

            Vector3 modelSpaceTarget = modelposition - modelSpaceCenterOfMass;

            if (!LockVertical)
            {
                float lowestFromBottom = float.MaxValue;

                // Find the lowest collider, then the lowest point among colliders reaching below its top
                var bottomColliders = new List<ColliderAndBounds>();

                foreach (var hairCapsule in newton.boneMeshColliders)
                {
                    var collider = hairCapsule.Value.component;
                    if (collider != null)
                        bottomColliders.Add(new ColliderAndBounds{collider = collider, bounds = collider.GetAABB()});
                }

                // Without a bone mesh collider with a component, the target height stays at
                // Position.Y.
                if (bottomColliders.Count > 0)
                {
                    var lowest = bottomColliders[0].bounds;
                    foreach (var col in bottomColliders)
                    {
                        var b = col.bounds;
                        if (b.Min.Y < lowest.Min.Y)
                            lowest = col.bounds;
                    }

                    // Only colliders that start below the top of the lowest collider are probed
                    // for their lowest point, which limits the costlier LowestPoint calls.
                    var filter = lowest.Max.Y;

                    foreach (var col in bottomColliders)
                    {
                        var b = col.bounds;
                        if (b.Min.Y < filter)
                        {
                            Vector3 point = col.collider.LowestPoint();

                            if (point.Y < lowestFromBottom)
                                lowestFromBottom = point.Y;
                        }
                    }

                    // The Y of this point is the hips' world height minus the lowest point's world
                    // Y. Mapped into the newton's space, it overrides the target's height.
                    Vector3 lowestPoint = rootTransform.position - new Vector3(0, lowestFromBottom, 0);
                    Vector3 modelSpaceLowestPoint = newtonTransform.InverseTransformPoint(lowestPoint);

                    modelSpaceTarget.Y = modelSpaceLowestPoint.Y;
                }
            }

            // A weight of 1 moves the hips fully to the target and 0.5 moves them halfway from
            // their current position.
            rootTransform.position = Vector3.Lerp(modelSpaceRoot, newtonTransform.TransformPoint(modelSpaceTarget), weight);
        }

        private struct ColliderAndBounds
        {
            public ICollider collider;
            public Bounds bounds;
        }
    }
}
