/*
 * Reads a named resource embedded in the assembly that holds this code. It prefixes the assembly
 * name to form the manifest resource name and returns the bytes, or null when no such resource
 * exists.
 */
using System.Reflection;

namespace EntitiesResources
{
    class ResourceLoader
    {
        public static byte[] LoadEmbeddedResource(string filename)
        {
            var _assembly = Assembly.GetExecutingAssembly();
            string fileName = GetFullResourcePath(_assembly, filename);
            using (var input = _assembly.GetManifestResourceStream(fileName))
            {
                if (input == null)
                {
                    return null;
                }

                byte[] buf = new byte[input.Length];
                input.Read(buf, 0, buf.Length);
                return buf;
            }
        }

        private static string GetFullResourcePath(Assembly assembly, string resourcePath)
        {
            // For example, an assembly named EntitiesResources turns "Resources.Bruno.entities"
            // into "EntitiesResources.Resources.Bruno.entities".
            return $"{assembly.GetName().Name}.{resourcePath}";
        }
    }
}
