/*
 * A reference mesh that reads all shared geometry from the factory's mesh component. It relies on
 * the base class for deserialization and for the null original world.
 */
using Entities.Components.Reference;
using Entities.Exceptions;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using MessagePack;
using Newtonsoft.Json;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components.Mesh;

namespace Entities.Components
{
    public class NewtonMeshComponent: ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonMeshComponent();
        }

      
    }
}
