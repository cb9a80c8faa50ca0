/*
 * Reference mesh component whose original mesh is the factory's mannequin head-face mesh and whose
 * original world is the cached mannequin world, which the mannequin body and head components also
 * use.
 */
using Entities.Persistence;
using Entities.Pipeline;
using MessagePack;
using System;

namespace Entities.Components.Mesh
{
    [Serializable, MessagePackObject]
    public class MannequinHeadFaceMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Mannequin Head Face Mesh"; }
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannequinHeadFaceMeshComponent();
        }
 
        protected override IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannequinWorld();
        }

    }
}
