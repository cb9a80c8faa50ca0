/*
 * Loads the embedded ONNX network file once and hands every caller the same cached byte array; a
 * failed load stays null and is retried on the next call.
 */
namespace EntitiesResources
{
    public class MLFileLoader
    {
        private const string ACTIVE_NETWORK_FILE =
            "Resources.MLNetworks.network_16_6_22.onnx";

        private static byte[] cachedBytesFor_active_network_file;

        public static byte[] GetFileContent()
        {
            if (cachedBytesFor_active_network_file == null)
                cachedBytesFor_active_network_file =
                    ResourceLoader.LoadEmbeddedResource(ACTIVE_NETWORK_FILE);
            return cachedBytesFor_active_network_file;
        }
    }
}
