using MessagePack;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics.Extensions;
using Entities.Physics;

namespace Entities.Components.Physics
{
    /// <summary>
    /// A weighted point; its weight is applied only by BodyCenterOfMassComponent.
    /// </summary>
    public class CenterOfMassComponent : PositionOffsetComponent, ICenterOfMassSource
    {
        [Key("Weight")]
        [ExposedProperty("Weight")]
        public float Weight = 1;

        [IgnoreMember]
        public override string FriendlyName => "Center of Mass";

        public Vector3 GetCenterOfMass()
        {
            //take this to be the world position
            return GetWorldPosition();  //we do not aply weight here, as that is handled by the body
        }

    }
}
