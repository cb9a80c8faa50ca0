/*
 * Loads embedded entity resources for the Newton character, either by enum value or through
 * dedicated getters. GetResourceBytes maps each Newton value to a path, loads it once and keeps it
 * in a dictionary; it throws when the value has no path or the resource is missing.
 * GetResourceBytesDirect uses the same mapping but skips the cache and returns whatever the loader
 * gives, null included. The four named getters keep their own fields, separate from the
 * dictionary, so the same resource can be loaded and held twice.
 */
using System;
using System.Collections.Generic;

namespace EntitiesResources
{
    public class NewtonResource
    {
        /// <summary>
        /// Selects one resource in GetResourceBytes and GetResourceBytesDirect. Every member has a
        /// case in both switches, so their default branches are reached only for values cast from
        /// integers outside the enum.
        /// </summary>
        public enum Newton
        {
            World,
            ClassicMesh,
            HeadMesh,
            LeftHandMesh,
            RightHandMesh,
            HeadlessMesh,
            HeadFacelessMesh
        }

        private const string NEWTON_WORLD_RESOURCE_PATH = "Resources.Newton.entities";
        private const string NEWTON_MESH_RESOURCE_PATH = "Resources.NewtonMesh.entities";
        private const string NEWTON_HEAD_MESH_RESOURCE_PATH = "Resources.NewtonHeadMesh.entities";

        /// <summary>
        /// Read only by GetNewtonMaterials; no Newton enum value maps to the materials resource.
        /// </summary>
        private const string NEWTON_MATERIAL_RESOURCE_PATH =
            "Resources.NewtonMaterials.entities";

        private const string NEWTON_HEADLESS_MESH_RESOURCE_PATH =
            "Resources.NewtonHeadlessMesh.entities";

        private const string NEWTON_HEADLESSBUST_MESH_RESOURCE_PATH =
            "Resources.NewtonHeadlessBustMesh.entities";

        private const string NEWTON_HEADFACELESS_MESH_RESOURCE_PATH =
            "Resources.NewtonHeadFacelessMesh.entities";

        private const string NEWTON_LEFTHAND_MESH_RESOURCE_PATH =
            "Resources.NewtonLeftHandMesh.entities";

        private const string NEWTON_RIGHTHAND_MESH_RESOURCE_PATH =
            "Resources.NewtonRightHandMesh.entities";


        /// <summary>
        /// Cache for GetResourceBytes, keyed by enum value. Entries are only added, never removed,
        /// and only non-null arrays get in because a null load throws first.
        /// </summary>
        private static readonly Dictionary<Newton, byte[]> cachedBytes = new Dictionary<Newton, byte[]>();

        /// <summary>
        /// Caches for the named getters, independent of cachedBytes.
        /// </summary>
        private static byte[] cachedNewtonWorldBytes;
        private static byte[] cachedNewtonMeshBytes;
        private static byte[] cachedNewtonMaterialBytes;
        private static byte[] cachedNewtonHeadBytes;

        public static byte[] GetResourceBytes(Newton resource)
        {
            // A present key means the bytes were already loaded, so the switch runs once per value
            // as long as each load succeeds.
            if (!cachedBytes.ContainsKey(resource))
            {
                byte[] resourceBytes;
                switch (resource)
                {
                    case Newton.World:
                        resourceBytes = ResourceLoader.LoadEmbeddedResource(NEWTON_WORLD_RESOURCE_PATH);
                        break;
                    case Newton.ClassicMesh:
                        resourceBytes = ResourceLoader.LoadEmbeddedResource(NEWTON_MESH_RESOURCE_PATH);
                        break;
                    case Newton.HeadMesh:
                        resourceBytes =
                            ResourceLoader.LoadEmbeddedResource(NEWTON_HEAD_MESH_RESOURCE_PATH);
                        break;
                    case Newton.LeftHandMesh:
                        resourceBytes =
                            ResourceLoader.LoadEmbeddedResource(NEWTON_LEFTHAND_MESH_RESOURCE_PATH);
                        break;
                    case Newton.RightHandMesh:
                        resourceBytes =
                            ResourceLoader.LoadEmbeddedResource(NEWTON_RIGHTHAND_MESH_RESOURCE_PATH);
                        break;
                    case Newton.HeadlessMesh:
                        resourceBytes =
                            ResourceLoader.LoadEmbeddedResource(NEWTON_HEADLESS_MESH_RESOURCE_PATH);
                        break;
                    case Newton.HeadFacelessMesh:
                        resourceBytes =
                            ResourceLoader.LoadEmbeddedResource(NEWTON_HEADFACELESS_MESH_RESOURCE_PATH);
                        break;
                    default:
                        // Thrown before any load, e.g. for (Newton)7, which names no member.
                        throw new Exception("Resource not supported " + resource.ToString());
                }

                // Turning a missing resource into an exception here keeps null out of the
                // dictionary, so a later call retries the load instead of returning a cached null.
                if (resourceBytes == null)
                {
                    throw new Exception("Resource data not found " + resource.ToString());
                }

                cachedBytes.Add(resource, resourceBytes);
            }

            return cachedBytes[resource];
        }

        /// <summary>
        /// Uses the same path mapping as GetResourceBytes but without caching: each call reads the
        /// resource into a new array, and a missing resource comes back as null rather than an
        /// exception.
        /// </summary>
        public static byte[] GetResourceBytesDirect(Newton resource)
        {
            byte[] returnBytes;
            switch (resource)
            {
                case Newton.World:
                    returnBytes = ResourceLoader.LoadEmbeddedResource(NEWTON_WORLD_RESOURCE_PATH);
                    break;
                case Newton.ClassicMesh:
                    returnBytes = ResourceLoader.LoadEmbeddedResource(NEWTON_MESH_RESOURCE_PATH);
                    break;
                case Newton.HeadMesh:
                    returnBytes =
                        ResourceLoader.LoadEmbeddedResource(NEWTON_HEAD_MESH_RESOURCE_PATH);
                    break;
                case Newton.LeftHandMesh:
                    returnBytes =
                        ResourceLoader.LoadEmbeddedResource(NEWTON_LEFTHAND_MESH_RESOURCE_PATH);
                    break;
                case Newton.RightHandMesh:
                    returnBytes =
                        ResourceLoader.LoadEmbeddedResource(NEWTON_RIGHTHAND_MESH_RESOURCE_PATH);
                    break;
                case Newton.HeadlessMesh:
                    returnBytes =
                        ResourceLoader.LoadEmbeddedResource(NEWTON_HEADLESS_MESH_RESOURCE_PATH);
                    break;
                case Newton.HeadFacelessMesh:
                    returnBytes =
                        ResourceLoader.LoadEmbeddedResource(NEWTON_HEADFACELESS_MESH_RESOURCE_PATH);
                    break;
                default:
                    throw new Exception("Resource not supported " + resource.ToString());
            }

            return returnBytes;
        }

        /// <summary>
        /// Loads the same path as GetResourceBytes(Newton.World) but into cachedNewtonWorldBytes,
        /// so the two return different array instances.
        /// </summary>
        public static byte[] GetNewtonWorld()
        {
            if (cachedNewtonWorldBytes == null)
                cachedNewtonWorldBytes =
                    ResourceLoader.LoadEmbeddedResource(NEWTON_WORLD_RESOURCE_PATH);
            return cachedNewtonWorldBytes;
        }

        public static byte[] GetNewtonMeshEntity()
        {
            if (cachedNewtonMeshBytes == null)
                cachedNewtonMeshBytes =
                    ResourceLoader.LoadEmbeddedResource(NEWTON_MESH_RESOURCE_PATH);
            return cachedNewtonMeshBytes;
        }

        public static byte[] GetNewtonHeadMeshEntity()
        {
            if (cachedNewtonHeadBytes == null)
                cachedNewtonHeadBytes =
                    ResourceLoader.LoadEmbeddedResource(NEWTON_HEAD_MESH_RESOURCE_PATH);
            return cachedNewtonHeadBytes;
        }

        /// <summary>
        /// Null stays in cachedNewtonMaterialBytes when the resource is absent, so this getter
        /// returns null and retries next time instead of throwing like GetResourceBytes.
        /// </summary>
        public static byte[] GetNewtonMaterials()
        {
            if (cachedNewtonMaterialBytes == null)
                cachedNewtonMaterialBytes =
                    ResourceLoader.LoadEmbeddedResource(NEWTON_MATERIAL_RESOURCE_PATH);
            return cachedNewtonMaterialBytes;
        }
    }
}
