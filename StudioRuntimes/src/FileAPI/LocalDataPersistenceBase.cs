/*
 * Abstract base that keeps one object of type T in a single file under an application folder,
 * optionally inside a per-team subfolder. Subclasses supply the file name and decide how loaded
 * data is merged into the live data property. LoadData reads and deserializes the file and hands
 * the result to UpdateFromLocalFile. SaveData serializes data and writes it back. The serializer
 * is a shared indented JSON serializer unless the constructor is given another one.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using Newtonsoft.Json;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes.FileAPI
{
    [Obsolete]
    public abstract class LocalDataPersistenceBase<T> : IDisposable where T : class, new()
    {
        /// <summary>
        /// Static in a generic class, so each closed type T has one instance, shared by all of its
        /// instances that are not given their own serializer.
        /// </summary>
        private static readonly IDataSerializer s_defaultDataSerializer = new JsonDataSerializer(Formatting.Indented, true);

        protected readonly IDataSerializer dataSerializer = s_defaultDataSerializer;
        protected readonly string applicationPath;
        protected abstract string GetDataFileName();
        protected abstract void UpdateFromLocalFile(T teamData);

        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        protected LocalDataPersistenceBase(string applicationPath, IDataSerializer dataSerializer = null)
        {
            this.applicationPath = applicationPath;
            if (dataSerializer != null)
            {
                this.dataSerializer = dataSerializer;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds applicationPath/teamId/fileName, or applicationPath/fileName when teamId is null
        /// or empty. For example "/app", "t1" and "LoginData.json" give "/app/t1/LoginData.json"
        /// where the separator is '/'.
        /// </summary>
        protected string GetFullDataPath(string teamId)
        {
            if (!string.IsNullOrEmpty(teamId))
                return $"{applicationPath}{Path.DirectorySeparatorChar}{teamId}{Path.DirectorySeparatorChar}{GetDataFileName()}";

            return $"{applicationPath}{Path.DirectorySeparatorChar}{GetDataFileName()}";
        }

        public T data { get; protected set; } = new T();

        /// <summary>
        /// A null teamId selects the root file, matching SaveData.
        /// </summary>
        public virtual async Task<T> LoadData(TeamId teamId, IProgress<float> progress = null)
        {
            // A missing file yields null (the default of a class) and leaves data untouched, so
            // callers must handle a null result.
            if (!IOHelper.FileExists(GetFullDataPath(teamId?.Value)))
                return default;

            var fileData = await IOHelper.ReadFileBytesAsync(GetFullDataPath(teamId?.Value));
            var loadedData = dataSerializer.Deserialize<T>(fileData);
            UpdateFromLocalFile(loadedData);
            return loadedData;
        }

        public virtual async Task SaveData(TeamId teamId)
        {
            var fileData = dataSerializer.Serialize(data);

            // Only the write waits on the one-slot semaphore, so concurrent saves from this
            // instance reach the file one after another. Serialization happens before the wait.
            await _semaphoreSlim.WaitAsync();
            try
            {
                await IOHelper.WriteToFileAsync(GetFullDataPath(teamId?.Value), fileData);
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }
    }
}
