/*
 * A reference mesh backed by the factory's head mesh. Each instance also carries its own
 * MeshRegionsManager, which is excluded from serialization. On deserialization it repairs its
 * bind-pose snapshot: one empty node id anywhere triggers a name-based re-binding of every
 * original slot into this entity's hierarchy, using the factory's cached world.
 */
using System;
using Entities.Components.Mesh;
using Entities.Exceptions;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components
{
    public class NewtonHeadMeshComponent: ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Head Mesh";

        [IgnoreMember]
        public MeshRegionsManager RegionsManager { get; } = new MeshRegionsManager();

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonHeadMeshComponent();
        }

        protected override Persistence.IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedNewtonWorld();
        }


        public override void OnDeserialize()
        {
            
            base.OnDeserialize();
            bool recoveryNeeded = false;
            // The scan stops at the first slot whose node resolves to no entity. A null reference
            // and a null entity both read as Guid.Empty.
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

                    // Example: if slot 2 reads empty, every original slot i is re-bound. If
                    // original slot 4's entity is named Spine and an entity named Spine exists
                    // under this root, slot 4 takes that entity together with the original's
                    // matrix 4.
                    if (entity.root.TryFindEntityInHierarchy(originalMeshWorld.GetEntityByID(originalMesh.BindPoseSnapshot.GetNodeGuidRaw(i)).name,out Entity result))
                    {
                        BindPoseSnapshot.SetNode(i,result,originalMesh.BindPoseSnapshot.GetMatrix(i));
                    }
                }
            }
        }
    }
}
