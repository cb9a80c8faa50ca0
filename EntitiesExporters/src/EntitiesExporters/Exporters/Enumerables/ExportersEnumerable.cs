/*
 * Offers a fixed list of four exporters (FBX, BVH, GLTF, CSV, in that order), each paired with its
 * file extensions and multi-actor flag. Every instance builds its own list in the constructor, and
 * enumeration yields the entries in that order; only FBX and GLTF are marked as supporting several
 * actors.
 */
using System.Collections;
using System.Collections.Generic;

namespace EntitiesExporters.Exporters.Enumerables
{
  public class ExportersEnumerable : IEnumerable<ExporterWrapper>
  {
    private readonly List<ExporterWrapper> _exporters;

    public ExportersEnumerable()
    {
      var exporters = new List<ExporterWrapper>();
      exporters.Add(new ExporterWrapper("Fbx Exporter", ExporterEnum.FbxExporter, new[] {".fbx"}, true));
      exporters.Add(new ExporterWrapper("Bvh Exporter", ExporterEnum.BvhExporter, new[] { ".bvh" }, false));
      exporters.Add(new ExporterWrapper("GLTF Exporter", ExporterEnum.GLTFExporter, new[] { ".gltf", ".glb" }, true));
      exporters.Add(new ExporterWrapper("CSV Exporter", ExporterEnum.CSVExporter, new[] { ".csv" }, false));

      _exporters = exporters;
    }

    public IEnumerator<ExporterWrapper> GetEnumerator()
    {
      foreach (var exporter in _exporters)
      {
        yield return exporter;
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
