/*
 * Selects the head mesh variant that matches spineSetup and keeps the base spine-dependent world
 * choice: SPINE4 uses the four-spine head, any other value the three-spine one.
 */
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [System.Serializable, MessagePackObject]
    public class SticktonHeadMeshComponent : SticktonBaseMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Stickton Head Mesh"; }
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return spineSetup == ESpineSetup.SPINE4 ? EntityFactory.GetSticktonHead4MeshComponent() : EntityFactory.GetSticktonHead3MeshComponent();
        }
    }
}
