/*
 * A reference mesh that takes its geometry from the factory's faceless head mesh and resolves
 * bind-pose nodes against the factory's cached world. After the base deserialization, it checks
 * its snapshot for any slot without a resolved entity. If it finds one, it re-binds every original
 * slot it can by matching entity names from the original world into this entity's hierarchy.
 */
using System;
using Entities.Exceptions;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components
{
    public class NewtonHeadFacelessMeshComponent: ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Head Faceless Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonFacelessMeshComponent();
        }

        protected override Persistence.IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedNewtonWorld();
        }

        public override void OnDeserialize()
        {
            
            // The base step assigns the original mesh, so the BindPoseSnapshot read below can
            // lazily copy it.
            base.OnDeserialize();
            bool recoveryNeeded = false;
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

                    // Looks up the original slot's stored id in the original world, then searches
                    // this entity's root hierarchy for that entity's name. Slots with no name
                    // match keep their current node and matrix.
                    if (entity.root.TryFindEntityInHierarchy(originalMeshWorld.GetEntityByID(originalMesh.BindPoseSnapshot.GetNodeGuidRaw(i)).name,out Entity result))
                    {
                        BindPoseSnapshot.SetNode(i,result,originalMesh.BindPoseSnapshot.GetMatrix(i));
                    }
                }
            }
        }
    }
}
