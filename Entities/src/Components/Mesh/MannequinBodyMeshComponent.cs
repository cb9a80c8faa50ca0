/*
 * Reference mesh component whose original mesh is the factory's mannequin body mesh and whose
 * original world is the cached mannequin world, which the mannequin head and head-face components
 * also use.
 */
using Entities.Persistence;
using Entities.Pipeline;
using MessagePack;
using System;

namespace Entities.Components.Mesh
{
    [Serializable, MessagePackObject]
    public class MannequinBodyMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Mannequin Body Mesh"; }
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannequinBodyMeshComponent();
        }
 
        protected override IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannequinWorld();
        }

    }
}
