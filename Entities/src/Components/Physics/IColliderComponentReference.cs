/*
 * Component reference limited to types that are both entity components and colliders.
 */
using Entities.Components.Reference;
using Entities.Physics;
using MessagePack;

namespace Entities.Components.Physics
{
    [MessagePackObject]
    public class IColliderComponentReference<T> : ComponentReference<T> where T : EntityComponent, ICollider
    { }
}
