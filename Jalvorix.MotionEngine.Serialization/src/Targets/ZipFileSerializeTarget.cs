/*
 * Exposes the write stream of one newly created zip entry. Disposing the target closes that entry
 * stream and leaves the archive open.
 */
using System.IO;
using System.IO.Compression;

namespace Jalvorix.MotionEngine.Serialization.Targets;

internal sealed class ZipFileSerializeTarget : ISerializeTarget
{
    private readonly Stream _entryStream;

    public ZipFileSerializeTarget(ZipArchiveEntry archiveEntry)
    {
          _entryStream = archiveEntry.Open();
    }

    public Stream Target => _entryStream;

    public void Dispose()
    {
          _entryStream.Dispose();
    }
}
