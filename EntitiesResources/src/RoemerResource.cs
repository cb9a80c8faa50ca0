/*
 * Caches two embedded entity blobs, a world and a mesh, in static fields filled on first request;
 * both getters check for null, load if needed and return the shared array.
 */
namespace EntitiesResources
{
    public class RoemerResource
    {
        private const string ROEMER_WORLD_RESOURCE_PATH = "Resources.Roemer.entities";
        private const string ROEMER_MESH_RESOURCE_PATH = "Resources.RoemerMesh.entities";

        private static byte[] cachedWorldBytes;
        private static byte[] cachedMeshBytes;

        public static byte[] GetWorld()
        {
            // Null means the resource is either not yet loaded or absent from the assembly; in
            // both cases this call performs the lookup.
            if (cachedWorldBytes == null)
                cachedWorldBytes = ResourceLoader.LoadEmbeddedResource(ROEMER_WORLD_RESOURCE_PATH);
            return cachedWorldBytes;
        }

        public static byte[] GetMeshEntity()
        {
            if (cachedMeshBytes == null)
                cachedMeshBytes = ResourceLoader.LoadEmbeddedResource(ROEMER_MESH_RESOURCE_PATH);
            return cachedMeshBytes;
        }
    }
}
