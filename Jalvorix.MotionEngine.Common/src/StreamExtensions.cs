using System.IO;

namespace Jalvorix.MotionEngine.Common;

/// <summary>
/// Provides extension methods for System.IO.Stream.
/// </summary>
public static class StreamExtensions
{
    /// <summary>
    /// Reads the entire <see cref="Stream"/> into a byte array.
    /// </summary>
    public static byte[] ReadToEnd(this Stream source)
    {
        // MemoryStream.ToArray copies the whole buffer whatever the current position; other
        // streams are copied from their current position.
        if (source is MemoryStream memoryStream)
            return memoryStream.ToArray();

        using var result = new MemoryStream();
        source.CopyTo(result);
        return result.ToArray();
    }
}
