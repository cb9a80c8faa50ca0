/*
 * Loads embedded entity resources for a character in two variants, tagged 3 and 4 in their
 * resource names (SticktonSpine3 and SticktonSpine4), plus relax and biped T-pose data. Every
 * getter checks its own static field, loads the resource through ResourceLoader when the field is
 * null and returns the cached array. The getters share no state, so they can be called in any
 * order.
 */
namespace EntitiesResources
{
    public class SticktonResource
    {
        public enum BodyParts
        {
            World,
            HeadMesh,
            HeadlessMesh,
            HeadFacelessMesh
        }

        /// <summary>
        /// World and mesh paths come in pairs tagged 3 and 4, and each getter with 3 or 4 in its
        /// name reads the path with the same tag.
        /// </summary>
        private const string STICKTON_3_WORLD_RESOURCE_PATH =
            "Resources.SticktonSpine3.entities";

        private const string STICKTON_4_WORLD_RESOURCE_PATH =
            "Resources.SticktonSpine4.entities";

        private const string STICKTON_BODY_3_MESH_RESOURCE_PATH =
            "Resources.SticktonBodySpine3Mesh.entities";

        private const string STICKTON_BODY_4_MESH_RESOURCE_PATH =
            "Resources.SticktonBodySpine4Mesh.entities";

        /// <summary>
        /// The HEAD paths point at the faceless head resources, which GetSticktonHead3MeshEntity
        /// and GetSticktonHead4MeshEntity load; the face-only parts use the HEAD_FACE paths.
        /// </summary>
        private const string STICKTON_HEAD_3_MESH_RESOURCE_PATH =
            "Resources.SticktonHeadFaceless3Mesh.entities";

        private const string STICKTON_HEAD_4_MESH_RESOURCE_PATH =
            "Resources.SticktonHeadFaceless4Mesh.entities";

        private const string STICKTON_HEAD_FACE_3_MESH_RESOURCE_PATH =
            "Resources.SticktonHeadFace3Mesh.entities";

        private const string STICKTON_HEAD_FACE_4_MESH_RESOURCE_PATH =
            "Resources.SticktonHeadFace4Mesh.entities";

        private const string RELAX_TPOSE_RESOURCE_PATH = "Resources.RelaxTPose.entities";
        private const string BIPED_TPOSE_RESOURCE_PATH = "Resources.RelaxTPose.entities";

        /// <summary>
        /// There is one cache field per getter. Null marks a field whose resource has not been
        /// loaded or was missing, so it is fetched again on the next call.
        /// </summary>
        private static byte[] s_cachedWorld3Bytes;
        private static byte[] s_cachedWorld4Bytes;
        private static byte[] s_cachedBody3MeshBytes;
        private static byte[] s_cachedBody4MeshBytes;
        private static byte[] s_cachedHead3MeshBytes;
        private static byte[] s_cachedHead4MeshBytes;
        private static byte[] s_cachedHeadFace3MeshBytes;
        private static byte[] s_cachedHeadFace4MeshBytes;
        private static byte[] s_cacheRelaxTPoseBytes;
        private static byte[] s_cacheBipedTPoseBytes;

        public static byte[] GetStickton4World()
        {
            // The 4 variant is checked through its own field, so loading it leaves the 3 variant
            // unloaded until GetStickton3World is called.
            if (s_cachedWorld4Bytes == null)
                s_cachedWorld4Bytes = 
                    ResourceLoader.LoadEmbeddedResource(STICKTON_4_WORLD_RESOURCE_PATH);
            return s_cachedWorld4Bytes;
        }       
        public static byte[] GetStickton3World()
        {
            // Returns the same array on every call after the first successful load, so a caller
            // that modifies it changes it for all later callers.
            if (s_cachedWorld3Bytes == null)
                s_cachedWorld3Bytes = ResourceLoader.LoadEmbeddedResource(STICKTON_3_WORLD_RESOURCE_PATH);
            return s_cachedWorld3Bytes;
        }

        public static byte[] GetSticktonBody3MeshEntity()
        {
            // With an assembly named EntitiesResources, for example, this looks up
            // EntitiesResources.Resources.SticktonBodySpine3Mesh.entities.
            if (s_cachedBody3MeshBytes == null)
                s_cachedBody3MeshBytes =
                    ResourceLoader.LoadEmbeddedResource(STICKTON_BODY_3_MESH_RESOURCE_PATH);
            return s_cachedBody3MeshBytes;
        }

        public static byte[] GetSticktonBody4MeshEntity()
        {
            if (s_cachedBody4MeshBytes == null)
                s_cachedBody4MeshBytes =
                    ResourceLoader.LoadEmbeddedResource(STICKTON_BODY_4_MESH_RESOURCE_PATH);
            return s_cachedBody4MeshBytes;
        }

        public static byte[] GetSticktonHead3MeshEntity()
        {
            if (s_cachedHead3MeshBytes == null)
                s_cachedHead3MeshBytes =
                    ResourceLoader.LoadEmbeddedResource(STICKTON_HEAD_3_MESH_RESOURCE_PATH);
            return s_cachedHead3MeshBytes;
        }
        
        public static byte[] GetSticktonHead4MeshEntity()
        {
            if (s_cachedHead4MeshBytes == null)
                s_cachedHead4MeshBytes =
                    ResourceLoader.LoadEmbeddedResource(STICKTON_HEAD_4_MESH_RESOURCE_PATH);
            return s_cachedHead4MeshBytes;
        }

        public static byte[] GetSticktonHeadFace3MeshEntity()
        {
            // Face meshes have their own fields, so requesting a head mesh does not load the
            // matching face mesh, or the reverse.
            if (s_cachedHeadFace3MeshBytes == null)
                s_cachedHeadFace3MeshBytes =
                    ResourceLoader.LoadEmbeddedResource(STICKTON_HEAD_FACE_3_MESH_RESOURCE_PATH);
            return s_cachedHeadFace3MeshBytes;
        }

        public static byte[] GetSticktonHeadFace4MeshEntity()
        {
            if (s_cachedHeadFace4MeshBytes == null)
                s_cachedHeadFace4MeshBytes =
                    ResourceLoader.LoadEmbeddedResource(STICKTON_HEAD_FACE_4_MESH_RESOURCE_PATH);
            return s_cachedHeadFace4MeshBytes;
        }

        public static byte[] GetRelaxTPoseData()
        {
            if (s_cacheRelaxTPoseBytes == null)
                s_cacheRelaxTPoseBytes =
                    ResourceLoader.LoadEmbeddedResource(RELAX_TPOSE_RESOURCE_PATH);
            return s_cacheRelaxTPoseBytes;
        }

        public static byte[] GetBipedTPoseData()
        {
            // This field is filled independently of s_cacheRelaxTPoseBytes, so calling this getter
            // does not populate the relax T-pose cache.
            if (s_cacheBipedTPoseBytes == null)
                s_cacheBipedTPoseBytes =
                    ResourceLoader.LoadEmbeddedResource(BIPED_TPOSE_RESOURCE_PATH);
            return s_cacheBipedTPoseBytes;
        }
    }
}
