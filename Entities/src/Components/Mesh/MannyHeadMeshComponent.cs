/*
 * Reference mesh component whose original mesh is the factory's Manny head mesh and whose original
 * world is the cached Manny world, which the Manny body and head-face components also use.
 */
using Entities.Persistence;
using Entities.Pipeline;
using MessagePack;
using System;

namespace Entities.Components.Mesh
{
    [Serializable, MessagePackObject]
    public class MannyHeadMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Manny Head Mesh"; }
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannyHeadMeshComponent();
        }
 
        protected override IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannyWorld();
        }

    }
}
