/*
 * A reference mesh backed by the factory's headless body mesh, with bind-pose nodes resolved
 * through the factory's cached world. After base deserialization, a single snapshot slot with no
 * resolved entity causes every slot of the original pose to be re-bound by entity name within this
 * entity's root hierarchy. Each re-bound slot takes the original matrix.
 */
using System;
using Entities.Exceptions;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components
{
    public class NewtonHeadlessMeshComponent: ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Body";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonHeadlessMeshComponent();
        }

        protected override Persistence.IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedNewtonWorld();
        }

        public override void OnDeserialize()
        {
            
            base.OnDeserialize();
            bool recoveryNeeded = false;
            // Only detects whether repair is needed. Repair itself walks the original pose, not
            // this one.
            for (int i = 0; i < BindPoseSnapshot.GetCount(); i++)
            {
                if (BindPoseSnapshot.GetNodeGuid(i).Equals(Guid.Empty))
                {
                    recoveryNeeded = true;
                    break;
                }
            }

            if (recoveryNeeded)
            {
                MeshComponent originalMesh = GetOriginalMeshDelegate();
                Persistence.IWorld.IWorldOfEntities originalMeshWorld = GetOriginalMeshWorld();
                for (int i = 0; i < originalMesh.BindPoseSnapshot.GetCount(); i++)
                {

                    // A name found nowhere under this root leaves that slot as it was. Name lookup
                    // uses the original world's entity for the stored raw id.
                    if (entity.root.TryFindEntityInHierarchy(originalMeshWorld.GetEntityByID(originalMesh.BindPoseSnapshot.GetNodeGuidRaw(i)).name,out Entity result))
                    {
                        BindPoseSnapshot.SetNode(i,result,originalMesh.BindPoseSnapshot.GetMatrix(i));
                    }
                }
            }
        }
    }
}
