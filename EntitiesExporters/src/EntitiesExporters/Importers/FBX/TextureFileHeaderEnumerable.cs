using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EntitiesExporters.Importers.FBX
{
    /// <summary>
    /// The leading bytes (file signatures) of the image formats a material texture may be stored
    /// in. The FBX importer reads maximumHeaderLength bytes of a texture file and accepts it when
    /// one of these headers matches its start.
    /// </summary>
    public class TextureFileHeaderEnumerable : IEnumerable<byte[]>
    {
        private static readonly byte[][] s_headers =
        {
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, // PNG
            new byte[] { 0xFF, 0xD8, 0xFF },                               // JPEG
            new byte[] { 0x42, 0x4D },                                     // BMP "BM"
            new byte[] { 0x47, 0x49, 0x46, 0x38 },                         // GIF "GIF8"
            new byte[] { 0x49, 0x49, 0x2A, 0x00 },                         // TIFF, little endian
            new byte[] { 0x4D, 0x4D, 0x00, 0x2A },                         // TIFF, big endian
            new byte[] { 0x44, 0x44, 0x53, 0x20 },                         // DDS "DDS "
            new byte[] { 0x38, 0x42, 0x50, 0x53 },                         // PSD "8BPS"
            new byte[] { 0x76, 0x2F, 0x31, 0x01 },                         // OpenEXR
        };

        /// <summary>The length of the longest header, the number of bytes worth reading from a file.</summary>
        public readonly int maximumHeaderLength = s_headers.Max(header => header.Length);

        public IEnumerator<byte[]> GetEnumerator()
        {
            foreach (var header in s_headers)
            {
                yield return header;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
