/*
 * Component that holds a target component in memory only, without persisting it, and shows the
 * display name IK.
 */
using Entities.Components.Animation;
using MessagePack;

namespace Entities.Components
{
    public class IkComponent : EntityComponent
    {
        [IgnoreMember]
        public EntityComponent target { get; set; }
        [IgnoreMember]
        public override string FriendlyName => "IK";
    }
}
