/*
 * Gives the base spine-dependent component a display name and keeps its body mesh and world
 * choice.
 */
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [System.Serializable, MessagePackObject]
    public class SticktonBodyMeshComponent : SticktonBaseMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Stickton Body Mesh"; }
    }
}
