/*
 * Stores a scene asset's pending property changes in a local text file. The file has a first line
 * holding a format version, then one line per change made of id, client timestamp, sync timestamp
 * and base64 MessagePack data, separated by '~'. Creating or appending writes the header first
 * when the file is absent. Loading parses the lines back into modifications, and updating rewrites
 * the file with a new sync timestamp on matching ids. All methods share the separator, line ending
 * and serializer, so a change to any of these affects reading and writing alike.
 */
using Entities;
using Entities.Abstractions.Helper;
using Entities.Abstractions.Helper.IO;
using Entities.Connection;
using Entities.Persistence.Serializer;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    /// <summary>
    /// Pairs one asset record with one modification made to it.
    /// </summary>
    public class AssetModifications
    {
        public RmpAsset Asset { get; }
        public SceneAssetModification Modification { get; }

        public AssetModifications(RmpAsset asset, SceneAssetModification modification)
        {
            Asset = asset;
            Modification = modification;
        }

    }

    public static class SceneAssetModifyPersistence
    {
        /// <summary>
        /// A different serializer type from the one the backend persistence uses; the change bytes
        /// written to these files are read back only through this one.
        /// </summary>
        private static readonly IDataSerializer sceneAssetSerializer = new MessagePackDataSerializer();

        /// <summary>
        /// Written as the header line; loading rejects only negative versions.
        /// </summary>
        private const int FILE_VERSION = 0;

        private const string LINE_ENDING = "\r\n";

        /// <summary>
        /// Lines are split on this character. Base64 and numeric fields cannot contain it, so ids
        /// must not contain it either.
        /// </summary>
        private const char TIMESTAMP_SEPARATOR = '~';

        #region Load

        /// <summary>
        /// There are three outcomes callers must handle. A missing file yields an empty set. A read
        /// failure is logged and yields null. An empty file or an unparsable header throws.
        /// </summary>
        public static Task<SceneAssetModifications> LoadSceneAssetChanges(string filePath)
        {
            if (!IOHelper.FileExists(filePath))
            {
                return Task.FromResult(new SceneAssetModifications());
            }

            string[] lines;
            try
            {
                lines = IOHelper.ReadAllLines(filePath);
            }
            catch (Exception x)
            {
                Logger.GetLogger().ForContext(typeof(SceneAssetModifyPersistence)).Error(x, $"Failed LoadSceneAssetChanges SceneAssetModifications for file: {filePath}");
                return Task.FromResult((SceneAssetModifications)null);
            }

            if (lines.Length == 0)
            {
                throw new Exception("File header not found. For file: " + filePath);
            }
            var fileVersion = Int32.Parse(lines[0]);
            if (fileVersion < 0)
            {
                throw new Exception("Needs backwards compatibility implementation. For file: " + filePath);
            }

            var applicableLines = new List<(string id, long clientTimestamp, long serverTimestamp, string changeData)>();
            // Starts at 1 to skip the header. Each later line needs at least four fields and
            // numeric timestamps, or parsing throws.
            for (var i = 1; i < lines.Length; i++)
            {
                var split = lines[i].Split(TIMESTAMP_SEPARATOR);

                var id = split[0];
                var clientTimestamp = Int64.Parse(split[1]);
                var serverTimestamp = Int64.Parse(split[2]);

                applicableLines.Add((id, clientTimestamp, serverTimestamp, split[3]));
            }

            var modifications = new SceneAssetModifications();
            // Lines with the same client timestamp and change data collapse into one, keeping the
            // first line's id and server timestamp, so the same change appended twice loads once.
            // Index is not stored in the file and is set to 0 here.
            modifications.assetChanges.AddRange(applicableLines
                .GroupBy(x => new { timestamp = x.clientTimestamp, change = x.changeData })
                .Select(g =>
                {
                    var first = g.First();
                    return new SceneAssetModification(first.id, first.clientTimestamp, 0, first.serverTimestamp, sceneAssetSerializer.Deserialize<SerializedPropertyChange>(Convert.FromBase64String(first.changeData)));
                }));

            return Task.FromResult(modifications);
        }

        #endregion

        /// <summary>
        /// Writes only the version header and leaves an existing file untouched.
        /// </summary>
        public static Task CreateSceneAssetModificationsFile(string filePath)
        {
            if (!IOHelper.FileExists(filePath))
            {
                IOHelper.WriteToFile(filePath, $"{FILE_VERSION}{LINE_ENDING}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Turns each change into one id~clientTimestamp~syncTimestamp~data line and writes them
        /// all in a single append. Returns false after logging when the header can't be created or
        /// the append fails.
        /// </summary>
        public static Task<bool> AppendSceneAssetModifications(string filePath, List<SceneAssetModification> sceneAssetModifications)
        {
            if (!IOHelper.FileExists(filePath))
            {
                try
                {
                    IOHelper.WriteToFile(filePath, $"{FILE_VERSION}{LINE_ENDING}");
                }
                catch (Exception x)
                {
                    Logger.GetLogger().ForContext(typeof(SceneAssetModifyPersistence)).Error(x, $"Failed reading SceneAssetModification for file: {filePath}.");
                    return Task.FromResult(false);
                }
            }

            var sb = new StringBuilder();
            foreach (var change in sceneAssetModifications)
            {
                var serializedChange = Convert.ToBase64String(sceneAssetSerializer.Serialize(change.propertyChange));
                var appendData = $"{change.id}{TIMESTAMP_SEPARATOR}{change.timestamp}{TIMESTAMP_SEPARATOR}{change.syncTimestamp}{TIMESTAMP_SEPARATOR}{serializedChange}{LINE_ENDING}";
                sb.Append(appendData);
            }

            try
            {
                IOHelper.AppendToFile(filePath, sb.ToString());
            }
            catch (Exception x)
            {
                Logger.GetLogger().ForContext(typeof(SceneAssetModifyPersistence)).Error(x, $"Failed AppendSceneAssetModifications SceneAssetModification for file: {filePath}");
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Rewrites the whole file, putting syncTimestamp on each line whose id is in the list and
        /// keeping the other fields. An empty list returns without touching the file. Find scans
        /// the list once per line, so the cost grows with lines times modifications.
        /// </summary>
        public static Task ModifySceneAssetChangeSyncTimestamp(string filePath, List<SceneAssetModification> assetModifications, long syncTimestamp)
        {
            if (assetModifications.Count == 0)
            {
                return Task.CompletedTask;
            }

            var lines = IOHelper.ReadAllLines(filePath);

            for (var i = 0; i < lines.Length; i++)
            {
                var split = lines[i].Split(TIMESTAMP_SEPARATOR);

                var assetChangeId = split[0];

                var modify = assetModifications.Find(x => x.id == assetChangeId);
                if (modify != null)
                {
                    var timestamp = split[1];
                    var oldSyncTimestamp = split[2];
                    var serializedModify = split[3];

                    var modification = $"{assetChangeId}{TIMESTAMP_SEPARATOR}{timestamp}{TIMESTAMP_SEPARATOR}{syncTimestamp}{TIMESTAMP_SEPARATOR}{serializedModify}";
                    lines[i] = modification;
                }
            }

            IOHelper.WriteAllLines(filePath, lines);
            return Task.CompletedTask;
        }
    }
}
