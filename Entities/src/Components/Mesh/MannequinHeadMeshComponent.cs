/*
 * Reference mesh component whose original mesh is the factory's mannequin head mesh and whose
 * original world is the cached mannequin world, which the mannequin body and head-face components
 * also use.
 */
using Entities.Persistence;
using Entities.Pipeline;
using MessagePack;
using System;

namespace Entities.Components.Mesh
{
    [Serializable, MessagePackObject]
    public class MannequinHeadMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Mannequin Head Mesh"; }
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannequinHeadMeshComponent();
        }
 
        protected override IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannequinWorld();
        }

    }
}
