/*
 * A reference mesh whose shared geometry comes from the factory's left hand mesh. It keeps the
 * base GetOriginalMeshWorld, which returns null, and adds no deserialization step of its own.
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
    public class NewtonLeftHandMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Left Hand Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonLeftHandMeshComponent();
        }
    }
}
