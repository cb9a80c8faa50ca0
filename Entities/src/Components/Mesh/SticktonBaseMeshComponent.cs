/*
 * Reference mesh component for a figure with a configurable spine. The serialized spineSetup
 * chooses both the original mesh and the cached world: SPINE4 picks the four-spine variants, and
 * any other value, COUNT included, picks the three-spine ones.
 */
using System;
using Entities.Persistence;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [Serializable, MessagePackObject]
    public class SticktonBaseMeshComponent : ReferenceMeshComponent
    {
        public enum ESpineSetup
        {
            SPINE4,
            SPINE3,
            COUNT
        }
        
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return spineSetup == ESpineSetup.SPINE4 ? EntityFactory.GetSticktonBody4MeshComponent() : EntityFactory.GetSticktonBody3MeshComponent();
        }
 
        protected override IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return spineSetup == ESpineSetup.SPINE4 ? EntityFactory.GetCachedStickton4World() : EntityFactory.GetCachedStickton3World();
        }
        
        /// <summary>
        /// Stored under the key "spineSetup", so the chosen variant is kept when the component is
        /// serialized.
        /// </summary>
        [Key("spineSetup")] public ESpineSetup spineSetup { get; set; }
    }
}
