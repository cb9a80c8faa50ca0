/*
 * Bone record with a name, id and parent id, plus a component reference to a TransformComponent,
 * serialized by MessagePack with property-name keys.
 */
using Entities.Components.Reference;
using MessagePack;

namespace Entities.Components.LiveInput
{
    [MessagePackObject(true)]
    public class SkeletalLiveBone
    {
        public string boneName { get; set; }

        public int id { get; set; }

        public int parentId { get; set; }

        public ComponentReference<TransformComponent> transform { get; set; }
    }
}
