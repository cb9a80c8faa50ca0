/*
 * Wraps one zip archive entry as a source. The entry stream is opened at construction and closed
 * on Dispose, while the archive itself stays open.
 */
using System.IO;
using System.IO.Compression;

namespace Jalvorix.MotionEngine.Serialization.Sources;

internal sealed class ZipFileSerializeSource : ISerializeSource
{
    private readonly Stream _sourceStream;

    public ZipFileSerializeSource(ZipArchiveEntry archiveEntry)
    {
          _sourceStream = archiveEntry.Open();
    }

    public Stream Source => _sourceStream;

    public void Dispose()
          => _sourceStream.Dispose();
}
