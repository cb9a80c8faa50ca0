/*
 * Exposes a read-only stream over a named file; the file is opened at construction and closed on
 * Dispose.
 */
using System.IO;

namespace Jalvorix.MotionEngine.Serialization.Sources;

internal sealed class FileSerializeSource : ISerializeSource
{
    public FileSerializeSource(string sourceName)
        => Source = File.OpenRead(sourceName);

    public Stream Source { get; }

    public void Dispose() => Source.Dispose();
}
