/*
 * Exposes a gravity value, default 9.81, in the editor; IgnoreMember keeps it out of
 * serialization.
 */
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components
{
    public class PhysicsComponent : EntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "Physics";

        [IgnoreMember]
        [ExposedProperty("Gravity")]
        public float gravity { get; set; } = 9.81f;
    }
}
