/*
 * Pins a joint to one stored local rotation, which is serialized under the key rotation. The
 * stored value can be captured from the entity's current local rotation, reset to identity, or
 * written back onto the transform.
 */
using System.Numerics;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Animation.IK
{
    public partial class StaticLimitComponent : EntityComponent, IRotationLimit
    {
        [IgnoreMember] public override string FriendlyName => "Static Limit";

        [Key("rotation")]
        public Quaternion Rotation { get; set; } = Quaternion.Identity;

        [ExposedMethod]
        public void UseCurrentRotation()
        {
            this.Rotation = this.entity.transform.localRotation;
        }

        [ExposedMethod]
        public void UseZeroRotation()
        {
            this.Rotation = Quaternion.Identity;
        }

        /// <summary>
        /// The argument is ignored, so whatever rotation the solver proposes is replaced by the
        /// stored one.
        /// </summary>
        public Quaternion ApplyLimitLocal(Quaternion a)
        {
            return Rotation;
        }

        public void ApplyLimitToTransfrom()
        {
            this.entity.transform.localRotation = this.Rotation;
        }
    }
}
