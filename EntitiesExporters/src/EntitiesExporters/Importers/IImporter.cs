/*
 * Declares how one format's importer turns a file path or in-memory bytes into a new World, in
 * async and blocking forms, with options typed per format.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Entities.Persistence;

namespace EntitiesExporters.Importers
{
    /// <summary>Reads a file, or its bytes, into a new World.</summary>
    public interface IImporter<TOptions> where TOptions : ImportOptions
    {
        Task<World> ReadWorldAsync(string filename, TOptions options, CancellationToken token = default);
        /// <summary>
        /// Takes a MemoryStream rather than any Stream, so the caller must load the whole file into
        /// memory first.
        /// </summary>
        Task<World> ReadWorldAsync(MemoryStream stream, TOptions options, CancellationToken token = default);
        World ReadWorldSync(string filename, TOptions options, CancellationToken token = default);
        World ReadWorldSync(MemoryStream stream, TOptions options, CancellationToken token = default);
    }
}
