/*
 * Reference mesh component labeled "Bruno Mesh" whose original mesh is supplied by
 * EntityFactory.GetBrunoMeshComponent whenever the delegate is asked for it.
 */
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components
{
    public class BrunoMeshComponent : ReferenceMeshComponent
    {

        [IgnoreMember]
        public override string FriendlyName => "Bruno Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetBrunoMeshComponent();
        }

    }
}
