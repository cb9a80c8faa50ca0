/*
 * Writes to a named file through a FileStream that creates or truncates the file. The file is held
 * unshared while open and closed on Dispose.
 */
using System.IO;

namespace Jalvorix.MotionEngine.Serialization.Targets;

internal sealed class FileSerializeTarget : ISerializeTarget
{
    private readonly FileStream _fileStream;

    public FileSerializeTarget(string fileName)
        => _fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);

    public Stream Target => _fileStream;

    public void Dispose() => _fileStream.Dispose();
}
