/*
 * Serves six embedded entity blobs for one character: a world, A-pose and T-pose data, a body mesh
 * and two head meshes. Each getter pairs one path constant with one static cache field, loads on
 * its first call and returns the cached array afterwards. The getters share no state, so they can
 * be called in any order.
 */
namespace EntitiesResources
{
    public class MannequinResource
    {
        private const string WORLD_RESOURCE_PATH = "Resources.Mannequin.entities";
        private const string APOSE_RESOURCE_PATH = "Resources.MannequinAPose.entities";
        private const string TPOSE_RESOURCE_PATH = "Resources.MannequinTPose.entities";
        private const string BODY_MESH_RESOURCE_PATH = "Resources.MannequinBodyMesh.entities";

        /// <summary>
        /// GetHeadMeshEntity loads this faceless head resource; the face part comes from
        /// HEAD_FACE_MESH_RESOURCE_PATH through GetHeadFaceMeshEntity.
        /// </summary>
        private const string HEAD_MESH_RESOURCE_PATH =
            "Resources.MannequinHeadFacelessMesh.entities";

        private const string HEAD_FACE_MESH_RESOURCE_PATH =
            "Resources.MannequinHeadFaceMesh.entities";

        /// <summary>
        /// Callers receive these arrays by reference, so writing into a returned array changes what
        /// every later caller gets.
        /// </summary>
        private static byte[] s_cachedWorldBytes;
        private static byte[] s_cacheAPoseBytes;
        private static byte[] s_cacheTPoseBytes;
        private static byte[] s_cachedBodyMeshBytes;
        private static byte[] s_cachedHeadMeshBytes;
        private static byte[] s_cachedHeadFaceMeshBytes;

        public static byte[] GetWorld()
        {
            // Null doubles as the not-loaded marker, so a resource missing from the assembly is
            // looked up again on each call rather than cached.
            if (s_cachedWorldBytes == null)
                s_cachedWorldBytes = ResourceLoader.LoadEmbeddedResource(WORLD_RESOURCE_PATH);
            return s_cachedWorldBytes;
        }

        public static byte[] GetAPoseData()
        {
            if (s_cacheAPoseBytes == null)
                s_cacheAPoseBytes = ResourceLoader.LoadEmbeddedResource(APOSE_RESOURCE_PATH);
            return s_cacheAPoseBytes;
        }

        public static byte[] GetTPoseData()
        {
            if (s_cacheTPoseBytes == null)
                s_cacheTPoseBytes = ResourceLoader.LoadEmbeddedResource(TPOSE_RESOURCE_PATH);
            return s_cacheTPoseBytes;
        }

        public static byte[] GetBodyMeshEntity()
        {
            if (s_cachedBodyMeshBytes == null)
                s_cachedBodyMeshBytes =
                    ResourceLoader.LoadEmbeddedResource(BODY_MESH_RESOURCE_PATH);
            return s_cachedBodyMeshBytes;
        }

        public static byte[] GetHeadMeshEntity()
        {
            if (s_cachedHeadMeshBytes == null)
                s_cachedHeadMeshBytes =
                    ResourceLoader.LoadEmbeddedResource(HEAD_MESH_RESOURCE_PATH);
            return s_cachedHeadMeshBytes;
        }

        public static byte[] GetHeadFaceMeshEntity()
        {
            if (s_cachedHeadFaceMeshBytes == null)
                s_cachedHeadFaceMeshBytes =
                    ResourceLoader.LoadEmbeddedResource(HEAD_FACE_MESH_RESOURCE_PATH);
            return s_cachedHeadFaceMeshBytes;
        }
    }
}
