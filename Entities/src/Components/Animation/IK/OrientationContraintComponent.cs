/*
 * Supplies an orientation target taken from the rotation of a referenced transform component, and
 * gives the identity rotation when no component is referenced. The reference is exposed for
 * editing but excluded from MessagePack serialization.
 */
using System.Numerics;
using Entities.Components.Reference;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Animation.IK
{
    internal class OrientationContraintComponent : EntityComponent, IOrientationConstraint
    {
        [IgnoreMember] public override string FriendlyName => "Orientation Contraint";

        [IgnoreMember, ExposedProperty("target")]
        public ComponentReference<TransformComponent> Target { get; set; } = new ComponentReference<TransformComponent>();

        public Quaternion TargetOrientation()
        {
            if (Target.component != null)
            {
                return Target.component.rotation;
            }
            else
            {
                return Quaternion.Identity;
            }
        }
    }
}
