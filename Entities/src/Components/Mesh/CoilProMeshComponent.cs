/*
 * Reference mesh component with a fixed display name, excluded from MessagePack, whose original
 * mesh comes from EntityFactory.GetCoilProMeshComponent; it keeps the base original-world lookup.
 */
using Entities.Pipeline;
using MessagePack;
using System;

namespace Entities.Components.Mesh
{
    [Serializable]
    public class CoilProMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName { get => "Coil Pro Mesh"; }
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetCoilProMeshComponent();
        }
    }
}
