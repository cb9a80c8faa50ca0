/*
 * Extends the position offset with a local rotation, so a named reference carries both a point and
 * an orientation relative to the entity.
 */
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;
using EntityMathematics.Extensions;

namespace Entities.Components
{
    public class PositionRotationOffsetComponent : PositionOffsetComponent
    {

        [IgnoreMember] public override string FriendlyName => "Position & Rotation Offset (" + ReferenceName + ")";

        [Key("Rotation"), ExposedProperty("Rotation")]
        public Quaternion LocalRotation{ get; set; } = Quaternion.Identity;

        /// <summary>
        /// This Euler view is not serialized. Each get converts LocalRotation through ToEuler, and
        /// each set replaces it through Euler.
        /// </summary>
        [IgnoreMember][ExposedProperty("Local Rotation Euler")]
        public Vector3 localRotationEuler { get => LocalRotation.ToEuler(); set => LocalRotation = value.Euler(); }

        /// <summary>
        /// Combines the entity's world rotation with LocalRotation. Without an entity or transform,
        /// it returns the local rotation as is.
        /// </summary>
        public virtual Quaternion GetWorldRotation()
        {
            if(entity!=null && entity.transform != null)
            {
                return entity.transform.rotation * LocalRotation;
            }

            return LocalRotation;
        }
    }
}
