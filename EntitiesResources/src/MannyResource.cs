/*
 * Works like MannequinResource for a second character, with six embedded entity resources: world,
 * A-pose, T-pose, body mesh, faceless head mesh and face mesh. Each is read once through
 * ResourceLoader into its own static field and returned from that field on later calls. The
 * getters are independent and need no call order.
 */
namespace EntitiesResources
{
    public class MannyResource
    {
        private const string WORLD_RESOURCE_PATH = "Resources.Manny.entities";
        private const string APOSE_RESOURCE_PATH = "Resources.MannyAPose.entities";
        private const string TPOSE_RESOURCE_PATH = "Resources.MannyTPose.entities";
        private const string BODY_MESH_RESOURCE_PATH = "Resources.MannyBodyMesh.entities";

        /// <summary>
        /// ResourceLoader resolves this against the executing assembly's name, so an assembly named
        /// EntitiesResources would look for
        /// EntitiesResources.Resources.MannyHeadFacelessMesh.entities.
        /// </summary>
        private const string HEAD_MESH_RESOURCE_PATH =
            "Resources.MannyHeadFacelessMesh.entities";

        private const string HEAD_FACE_MESH_RESOURCE_PATH =
            "Resources.MannyHeadFaceMesh.entities";

        /// <summary>
        /// Holds the world bytes after the first successful GetWorld call; the other five fields
        /// play the same role for their getters.
        /// </summary>
        private static byte[] s_cachedWorldMannyBytes;

        private static byte[] s_cacheAPoseBytes;
        private static byte[] s_cacheTPoseBytes;
        private static byte[] s_cachedBodyMeshBytes;
        private static byte[] s_cachedHeadMeshBytes;
        private static byte[] s_cachedHeadFaceMeshBytes;

        public static byte[] GetWorld()
        {
            // A null check, not a flag, guards the load, so if the resource is absent the null
            // result is not remembered and each call repeats the lookup.
            if (s_cachedWorldMannyBytes == null)
                s_cachedWorldMannyBytes =
                    ResourceLoader.LoadEmbeddedResource(WORLD_RESOURCE_PATH);
            return s_cachedWorldMannyBytes;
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
