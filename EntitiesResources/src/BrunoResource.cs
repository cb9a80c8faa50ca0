/*
 * Lazily loads two embedded byte blobs through ResourceLoader and keeps each in its own static
 * field. Later calls return the same array without touching the assembly again.
 */
namespace EntitiesResources
{
    public class BrunoResource
    {
        private const string BRUNO_WORLD_RESOURCE_PATH = "Resources.Bruno.entities";
        private const string BRUNO_MESH_RESOURCE_PATH = "Resources.BrunoMesh.entities";

        private static byte[] s_cachedWorldBytes;
        private static byte[] s_cachedMeshBytes;

        public static byte[] GetWorld()
        {
            // A missing resource yields null, which leaves the field null, so the next call tries
            // the load again.
            if (s_cachedWorldBytes == null)
                s_cachedWorldBytes = ResourceLoader.LoadEmbeddedResource(BRUNO_WORLD_RESOURCE_PATH);
            return s_cachedWorldBytes;
        }

        public static byte[] GetMeshEntity()
        {
            if (s_cachedMeshBytes == null)
                s_cachedMeshBytes = ResourceLoader.LoadEmbeddedResource(BRUNO_MESH_RESOURCE_PATH);
            return s_cachedMeshBytes;
        }
    }
}
