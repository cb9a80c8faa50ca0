/*
 * Stores a named point offset in the owning entity's local space; its FriendlyName includes
 * ReferenceName.
 */
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;
using EntityMathematics.Extensions;

namespace Entities.Components
{
    public class PositionOffsetComponent : EntityComponent
    {


        [IgnoreMember] public override string FriendlyName => "Position Offset ("+ReferenceName+")";

        [Key("ReferenceName"), ExposedProperty("Reference Name")]
        public string ReferenceName;

        [Key("Position"), ExposedProperty("Position")]
        public Vector3 LocalPosition { get; set; } = Vector3.Zero;




        /// <summary>
        /// Maps LocalPosition through the entity transform into world space. With no entity or
        /// transform, it returns the local value unchanged.
        /// </summary>
        public virtual Vector3 GetWorldPosition()
        {
            if (entity != null && entity.transform != null)
            {
                return entity.transform.TransformPoint(LocalPosition);
            }

            return LocalPosition;
        }

    }
}
