using System;
using System.IO;

namespace Jalvorix.MotionEngine.Serialization.Sources;

/// <summary>
/// One named part to read; disposing it releases the stream.
/// </summary>
public interface ISerializeSource : IDisposable
{
    Stream Source { get; }
}
