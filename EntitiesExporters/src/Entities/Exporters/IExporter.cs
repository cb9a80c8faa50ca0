using System;
using EntitiesExporters.Export;

namespace Entities.Exporters
{
    /// <summary>Writes the entities and clip an export task names from a world to a file.</summary>
    public interface IExporter : IDisposable
    {
        void Export(Persistence.World world, ExportTask task, IProgress<float> progressor);
    }
}
