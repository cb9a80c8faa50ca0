/*
 * Component with no data, listed in the editor under the name Socket.
 */
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components
{
    public class SocketComponent : EntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "Socket";
    }
}
