/*
 * Lazily loads and caches the A-pose and T-pose entity data from embedded resources, one static
 * field per pose. Unlike the other character loaders, it offers no world or mesh getters.
 */
namespace EntitiesResources
{
    public class MetahumanResource
    {
        private const string METAHUMAN_APOSE_RESOURCE_PATH = "Resources.MetahumanAPose.entities";

        private const string METAHUMAN_TPOSE_RESOURCE_PATH = "Resources.MetahumanTPose.entities";

        private static byte[] cacheMetahumanAPoseBytes;
        private static byte[] cacheMetahumanTPoseBytes;

        public static byte[] GetAPoseData()
        {
            // The cached array is returned by reference, so callers share one buffer; a null load
            // result is retried on the next call.
            if (cacheMetahumanAPoseBytes == null)
                cacheMetahumanAPoseBytes =
                    ResourceLoader.LoadEmbeddedResource(METAHUMAN_APOSE_RESOURCE_PATH);
            return cacheMetahumanAPoseBytes;
        }

        public static byte[] GetTPoseData()
        {
            if (cacheMetahumanTPoseBytes == null)
                cacheMetahumanTPoseBytes =
                    ResourceLoader.LoadEmbeddedResource(METAHUMAN_TPOSE_RESOURCE_PATH);
            return cacheMetahumanTPoseBytes;
        }
    }
}
