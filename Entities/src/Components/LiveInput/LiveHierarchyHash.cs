/*
 * Plain data object holding position and rotation sums plus a joint array, serialized by
 * MessagePack with property names as keys.
 */
using MessagePack;

namespace Entities.Components.LiveInput
{
    [MessagePackObject(true)]
    public class LiveHierarchyHash
    {
        public float positionSum { get; set; }

        public float rotationSum { get; set; }

        public uint[] joints { get; set; }
    }
}
