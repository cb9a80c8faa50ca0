/*
 * Hands out file sources for names combined with a root folder. Prepare and Dispose do nothing,
 * and each source owns and closes its own stream.
 */
using System.IO;

namespace Jalvorix.MotionEngine.Serialization.Sources;

public sealed class FolderSerializeSourceManager : ISerializeSourceManager
{
    private readonly string _rootFolder;

    public FolderSerializeSourceManager(string rootFolder)
    {
          _rootFolder  = rootFolder;
    }
    public void Dispose()
    {
    }

    public void Prepare()
    {
    }

    public ISerializeSource CreateSource(string sourceName)
        => new FileSerializeSource(Path.Combine(_rootFolder, sourceName));
}
