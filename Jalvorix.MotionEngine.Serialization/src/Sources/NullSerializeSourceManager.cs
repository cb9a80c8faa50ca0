/*
 * CreateSource returns a new NullSerializeSource for any name. Reading that source's Source throws
 * NotImplementedException, so it only suits callers that never open the stream.
 */
namespace Jalvorix.MotionEngine.Serialization.Sources;

public sealed class NullSerializeSourceManager : ISerializeSourceManager
{
    public void Dispose()
    {
    }

    public void Prepare()
    {
    }

    public ISerializeSource CreateSource(string sourceName)
    {
        return new NullSerializeSource();
    }
}

internal sealed class NullSerializeSource : ISerializeSource
{
    public System.IO.Stream Source => throw new System.NotImplementedException();

    public void Dispose()
    {
    }
}
