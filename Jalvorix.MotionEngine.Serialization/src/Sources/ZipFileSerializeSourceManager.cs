/*
 * Reads sources from entries of a zip archive that is opened read-only at construction and held
 * until Dispose.
 */
using System;
using System.IO.Compression;

namespace Jalvorix.MotionEngine.Serialization.Sources;

public sealed class ZipFileSerializeSourceManager : ISerializeSourceManager
{
    private readonly string _archivePath;
    private readonly ZipArchive _archive;

    public ZipFileSerializeSourceManager(string archivePath)
    {
          _archivePath  = archivePath;
          // The archive is opened right away, so a missing or unreadable file fails in the
          // constructor rather than in Prepare.
          _archive      = ZipFile.OpenRead(_archivePath);
    }

    public void Dispose()
        => _archive.Dispose();

    public void Prepare()
    {
    }

    public ISerializeSource CreateSource(string sourceName)
    {
          // Each source's stream belongs to this archive, so sources should be read before the
          // manager is disposed.
          var entry = _archive.GetEntry(sourceName);

          // An unknown entry name throws InvalidOperationException, and the message names the
          // archive path.
          if (entry == null)
                throw new InvalidOperationException($"Entry {sourceName} not found in archive {_archivePath}");

          return new ZipFileSerializeSource(entry);
    }
}
