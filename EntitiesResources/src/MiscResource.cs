/*
 * Returns the embedded CoilProMesh entity bytes without caching: each call reads the resource
 * again into a new array.
 */
namespace EntitiesResources
{
    public class MiscResource
    {
        private const string COILPRO_MESH_RESOURCE_PATH = "Resources.CoilProMesh.entities";

        public static byte[] GetCoilProMesh()
        {
            return ResourceLoader.LoadEmbeddedResource(COILPRO_MESH_RESOURCE_PATH);
        }
    }
}
