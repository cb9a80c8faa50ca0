/*
 * A reference mesh whose shared geometry comes from the factory's right hand mesh, with no
 * overrides beyond the source.
 */
using Entities.Components.Reference;
using Entities.Exceptions;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components
{
    public class NewtonRightHandMeshComponent: ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Right Hand Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonRightHandMeshComponent();
        }
    }
}
