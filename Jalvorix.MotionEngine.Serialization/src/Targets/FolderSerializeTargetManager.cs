/*
 * Creates file targets inside a root folder. Prepare creates that folder and any missing parents,
 * so targets opened afterwards have a directory to write into.
 */
using System.IO;
using System.Linq;

namespace Jalvorix.MotionEngine.Serialization.Targets;

public sealed class FolderSerializeTargetManager : ISerializeTargetManager
{
    private readonly bool  _overwrite;
    private readonly string _rootFolder;

    public FolderSerializeTargetManager(string rootFolder, bool overwrite = false)
    {
          _rootFolder = rootFolder;
          _overwrite   = overwrite;
    }

    public void Prepare()
    {
        var directoryInfo = Directory.CreateDirectory(_rootFolder);
        // With overwrite set, only files directly in the folder are deleted and subfolders stay.
        // ToList snapshots the listing before anything is deleted.
        if (_overwrite)
        {
              foreach (var fileInfo in directoryInfo.EnumerateFiles().ToList())
                    fileInfo.Delete();
        }
    }


    /// <summary>
    /// Path.Combine means a rooted targetName replaces the root folder.
    /// </summary>
    public ISerializeTarget CreateTarget(string targetName)
        => new FileSerializeTarget(Path.Combine(_rootFolder, targetName));

    public void Dispose()
    {
    }
}
