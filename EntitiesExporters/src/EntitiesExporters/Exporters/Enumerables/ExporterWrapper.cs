/*
 * Describes one export format by display name, enum kind, file extensions and whether it handles
 * several actors, and runs exports in that format. Export builds a fresh exporter through
 * CreateExporter on every call, hands it the world, task and progress reporter, and disposes it
 * when the export returns or throws, so no exporter state carries from one export to the next.
 */
using System;
using System.ComponentModel;
using Entities;
using Entities.Abstractions.Helper;
using Entities.Exporters;
using Entities.Exporters.FBX;
using EntitiesExporters.Export;
using EntitiesExporters.Exporters.CSV;
using EntitiesExporters.Exporters.GLTF;

namespace EntitiesExporters.Exporters.Enumerables
{
  public class ExporterWrapper
  {
    public string Name { get; private set; }
    public ExporterEnum ExporterType { get; private set; }
    public string[] Extensions { get; private set; }
    public bool SupportMultiActors { get; private set; }

    public ExporterWrapper(string name, ExporterEnum type, string[] extensions, bool supportMultiActors)
    {
      Name = name;
      ExporterType = type;
      Extensions = extensions;
      SupportMultiActors = supportMultiActors;
    }

    public void Export(Entities.Persistence.World world, EntitiesExporters.Export.ExportTask task, IProgress<float> progressor)
    {
      using (var exporter = CreateExporter())
      {
        exporter.Export(world, task, progressor);
      }
    }

    /// <summary>
    /// Maps ExporterType to a concrete exporter, each given the logger from Logger.GetLogger(). The
    /// GLTF exporter is built in binary mode, so it saves .glb files. An enum value with no case
    /// throws InvalidEnumArgumentException before any exporter exists.
    /// </summary>
    private IExporter CreateExporter()
    {
      IExporter exporter;
      switch (ExporterType)
      {
        case ExporterEnum.FbxExporter:
          exporter = new FBXExporter(Logger.GetLogger());
          break;
        case ExporterEnum.BvhExporter:
          exporter = new BVHExporter(Logger.GetLogger());
          break;
        case ExporterEnum.GLTFExporter:
          exporter = new GLTFExporter(Logger.GetLogger(), true);
          break;
        case ExporterEnum.CSVExporter:
          exporter = new CSVExporter(Logger.GetLogger());
          break;
        default:
          throw new InvalidEnumArgumentException("The provided exporterType doesn't have a correspondent class in the Factory");
      }

      return exporter;
    }
  }
}
