/*
 * Reads embedded text resources as ASCII, either as one string or split into non-empty lines; the
 * two path constants name the resources callers pass in.
 */
using System;
using System.Text;

namespace EntitiesResources
{

    public static class FaceRegionsResource
    {
        public const string REGIONS_GEOMETRY_RESOURCE_PATH = "Resources.face_regions.txt";
        public const string REGIONS_PROJECTION_RESOURCE_PATH = "Resources.face_regions_proj.txt";

        public static string ReadFaceRegionsResource(String resourcePath)
        {
            var asset = ResourceLoader.LoadEmbeddedResource(resourcePath);

            // ASCII decoding turns any byte above 127 into '?'.
            return System.Text.Encoding.ASCII.GetString(asset);
        }

        public static string[] ReadResourceInLines(string resourcePath)
        {
            var asset = ResourceLoader.LoadEmbeddedResource(resourcePath);

            // TrimEnd drops trailing whitespace before the split, so "a\r\nb\r\n" becomes ["a\r",
            // "b"] and only the last line loses its carriage return.
            var returnText = System.Text.Encoding.ASCII.GetString(asset).TrimEnd();
            return returnText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
