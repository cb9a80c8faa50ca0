/*
 * Returns skeleton template JSON bytes for a SkeletonTemplateType, loaded from embedded resources
 * on first request. The first call builds a type-to-path map, which later calls reuse. Loaded
 * bytes go into a second dictionary keyed by type, so each template is read once.
 */
using System.Collections.Generic;

namespace EntitiesResources
{
    public class SkeletonTemplateResource
    {
        /// <summary>
        /// Default and UE are aliases with the same underlying values as Newton and UE4, so they
        /// hit the same map and cache entries.
        /// </summary>
        public enum SkeletonTemplateType
        {
            Newton,
            HumanIK,
            Mixamo,
            UE4,
            Biped,
            /// <summary>
            /// Count has no path in the map, so passing it throws KeyNotFoundException from the
            /// lookup below.
            /// </summary>
            Count,

            // The names the exporters (EntitiesExporters) use: the default naming is the Newton skeleton's.
            Default = Newton,
            UE = UE4
        }

        private const string NEWTON_TEMPLATE_RESOURCE_PATH =
            "Resources.skeletonTemplateNewton.json";

        private const string HUMANIK_TEMPLATE_RESOURCE_PATH =
            "Resources.skeletonTemplateHumanIK.json";

        private const string MIXAMO_TEMPLATE_RESOURCE_PATH =
            "Resources.skeletonTemplateMixamo.json";

        private const string UE_TEMPLATE_RESOURCE_PATH = "Resources.skeletonTemplateUE4.json";
        private const string BIPED_TEMPLATE_RESOURCE_PATH = "Resources.skeletonTemplateBiped.json";

        private static Dictionary<SkeletonTemplateType, string> cachedTemplateResourcePath;
        private static Dictionary<SkeletonTemplateType, byte[]> cachedTemplateBytes;

        public static byte[] GetSkeletonTemplate(SkeletonTemplateType templateType)
        {
            // The map is filled once; Newton, HumanIK, Mixamo, UE4 and Biped are its only keys.
            if (cachedTemplateResourcePath == null)
            {
                cachedTemplateResourcePath = new Dictionary<SkeletonTemplateType, string>();

                cachedTemplateResourcePath.Add(SkeletonTemplateType.Newton,
                    NEWTON_TEMPLATE_RESOURCE_PATH);
                cachedTemplateResourcePath.Add(SkeletonTemplateType.HumanIK,
                    HUMANIK_TEMPLATE_RESOURCE_PATH);
                cachedTemplateResourcePath.Add(SkeletonTemplateType.Mixamo,
                    MIXAMO_TEMPLATE_RESOURCE_PATH);
                cachedTemplateResourcePath.Add(SkeletonTemplateType.UE4,
                    UE_TEMPLATE_RESOURCE_PATH);
                cachedTemplateResourcePath.Add(SkeletonTemplateType.Biped,
                    BIPED_TEMPLATE_RESOURCE_PATH);
            }

            if (cachedTemplateBytes == null)
                cachedTemplateBytes = new Dictionary<SkeletonTemplateType, byte[]>();

            if (!cachedTemplateBytes.ContainsKey(templateType))
            {
                string resourcePath = cachedTemplateResourcePath[templateType];
                // A missing resource is stored here as null, so later calls return null from the
                // cache without retrying the load.
                cachedTemplateBytes.Add(templateType,
                    ResourceLoader.LoadEmbeddedResource(resourcePath));
            }

            return cachedTemplateBytes[templateType];
        }
    }
}
