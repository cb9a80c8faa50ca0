/*
 * Writes targets as entries of a new zip file. Prepare must run before CreateTarget because it
 * creates the archive, and Dispose finishes and closes that archive.
 */
using System.IO;
using System.IO.Compression;

namespace Jalvorix.MotionEngine.Serialization.Targets;

public sealed class ZipFileSerializeTargetManager : ISerializeTargetManager
{
    private readonly string _path;
    private readonly bool  _overwrite;
    private ZipArchive _archive;

    public ZipFileSerializeTargetManager(string path, bool overwrite = false)
    {
          _path   = path;
          _overwrite = overwrite;
    }

    public void Dispose()
    {
          _archive?.Dispose();
    }

    public void Prepare()
    {
          // Without overwrite, an existing file at the path makes ZipFile.Open in Create mode
          // throw.
          if (_overwrite && File.Exists(_path))
                File.Delete(_path);

          var folder = Path.GetDirectoryName(_path);
          if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

          _archive = ZipFile.Open(_path, ZipArchiveMode.Create);
    }

    public ISerializeTarget CreateTarget(string targetName)
          => new ZipFileSerializeTarget(_archive.CreateEntry(targetName));
}
