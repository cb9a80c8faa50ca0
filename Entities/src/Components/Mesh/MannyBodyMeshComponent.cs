/*
 * Reference mesh component whose original mesh is the factory's Manny body mesh and whose original
 * world is the cached Manny world, which the Manny head and head-face components also use.
 */
using Entities.Persistence;
using Entities.Pipeline;
using MessagePack;
using System;

namespace Entities.Components.Mesh
{
    [Serializable, MessagePackObject]
    public class MannyBodyMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Manny Body Mesh"; }
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannyBodyMeshComponent();
        }
 
        protected override IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannyWorld();
        }

    }
}
