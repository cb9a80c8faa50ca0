using System;

namespace Jalvorix.MotionEngine.Serialization.Sources;

/// <summary>
/// Hands out the named parts of one stored scene for reading. Prepare runs once before the first
/// CreateSource.
/// </summary>
public interface ISerializeSourceManager : IDisposable
{
    void Prepare();

    ISerializeSource CreateSource(string sourceName);
}
