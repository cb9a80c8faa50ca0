/*
 * A reference mesh that forwards shared geometry to the factory's corresponding mesh component. It
 * inherits the null original world and the base deserialization unchanged.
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
    public class RoemerMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Roemer Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetRoemerMeshComponent();
        }
    }
}
