/*
 * Serves a string as a non-writable MemoryStream of its UTF-8 bytes. The stream is disposed
 * together with the source.
 */
using System.IO;
using System.Text;

namespace Jalvorix.MotionEngine.Serialization.Sources;

internal sealed class MemorySerializeSource : ISerializeSource
{
    public MemorySerializeSource(string value)
        => Source = new MemoryStream(Encoding.UTF8.GetBytes(value), false);

    public Stream Source { get; }

    public void Dispose() => Source.Dispose();
}
