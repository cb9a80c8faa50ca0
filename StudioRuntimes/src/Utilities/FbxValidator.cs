/*
 * Checks an FBX file before import against configurable limits on total size and polygon count.
 * Validate loads the scene through the native importer and creates one linked cancellation source
 * whose timeout covers both checks. It runs the size check (the FBX file plus each distinct
 * external texture) before the polygon check. Each check walks the scene with an importer iterator
 * and cancels the shared source once its limit is crossed, which stops the walk early. The outcome
 * is returned as an FbxValidatorResult carrying either an error message or the measured
 * properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EntitiesExporters.Importers.FBX;
using Jalvorix.Configuration;

namespace StudioRuntimes.Utilities
{
    public static class FbxValidator
    {
        /// <summary>
        /// Converts bytes to binary megabytes: 536,870,912 bytes / 1,048,576 = 512.0, which is
        /// exactly the default limit and still passes.
        /// </summary>
        private const double MEGA_BYTE_FACTOR = 1024 * 1024;
        /// <summary>
        /// The limits are read from settings on every access, with defaults of 512 MB, 300,000
        /// polygons and 10 seconds.
        /// </summary>
        public static int MaxFbxImportFileSizeMb => SettingsManager.Current.GetValue("FbxImporter.maxFileSizeMb", 512);
        public static int MaxFbxImportPolygonCount => SettingsManager.Current.GetValue("FbxImporter.maxPolygonCount", 300000);
        private static int MaxFbxImportTimeoutSeconds => SettingsManager.Current.GetValue("FbxImporter.maxTimeoutSeconds", 10);

        public static FbxValidatorResult Validate(string fbxPath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(fbxPath))
                return FbxValidatorResult.Invalid("Path to FBX file cannot be empty.");

            if (!File.Exists(fbxPath))
                return FbxValidatorResult.Invalid($"cannot load FBX file at {fbxPath}");

            // Makes the path absolute, so texture paths resolved later have a full base directory
            // to compare against.
            fbxPath = !Path.IsPathRooted(fbxPath) ? Path.GetFullPath(fbxPath) : fbxPath;

            var scenePtr = FbxImporter.GetSceneFromFile(fbxPath);

            if (scenePtr == IntPtr.Zero)
                return FbxValidatorResult.Invalid("Selected .fbx file could not be loaded");

            var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout runs from this point through both checks, so time spent on textures
            // reduces the time left for polygons.
            operation.CancelAfter(TimeSpan.FromSeconds(MaxFbxImportTimeoutSeconds));

            // A timeout also cancels this source and produces false here, so it is reported with
            // the too-big message.
            if (!ValidateFileSize(scenePtr, fbxPath, operation, out var totalSize, out var externalTextureCount, out var embeddedTextureCount))
                return FbxValidatorResult.Invalid($"Model is too big (maximum {MaxFbxImportFileSizeMb}MB, including external dependencies)");

            // Only the caller's own token is checked here, so caller cancellation surfaces as an
            // exception rather than an Invalid result.
            cancellationToken.ThrowIfCancellationRequested();

            if (!ValidatePolygonCount(scenePtr, operation, out var polygonCount))
                return FbxValidatorResult.Invalid($"Model has too many polygons (maximum {MaxFbxImportPolygonCount})");

            return FbxValidatorResult.Valid(totalSize, externalTextureCount, embeddedTextureCount, polygonCount);
        }

        private static bool ValidateFileSize(IntPtr scenePtr, string fbxPath, CancellationTokenSource operation, out double totalSize, out int externalTextureCount, out int embeddedTextureCount)
        {
            var fbxFileInfo = new FileInfo(fbxPath);
            var sizeInMb = fbxFileInfo.Length / MEGA_BYTE_FACTOR;
            var token = operation.Token;
            var externalTextures = new HashSet<int>();
            var embeddedTextures = new HashSet<int>();

            // If the FBX file alone exceeds the limit, the texture walk is skipped and both counts
            // are reported as 0.
            if (sizeInMb > MaxFbxImportFileSizeMb)
            {
                totalSize = sizeInMb;
                externalTextureCount = 0;
                embeddedTextureCount = 0;

                return false;
            }

            try
            {
                FbxImporter.SceneNodesTextureIterator(scenePtr, (nodePtr, textureFilePath) =>
                {
                    // Relative texture paths are resolved against the FBX file's directory.
                    var textureFileInfo = new FileInfo(Path.IsPathRooted(textureFilePath) ? textureFilePath : Path.Combine(fbxFileInfo.DirectoryName ?? string.Empty, textureFilePath));

                    // A texture whose resolved path is nested under the FBX file's own path counts
                    // as embedded.
                    var isEmbedded = textureFileInfo.FullName.StartsWith(fbxFileInfo.FullName);

                    // Embedded textures don't exist as files, so only skip missing textures that are not embedded
                    if (!textureFileInfo.Exists && !isEmbedded)
                        return;

                    // Duplicates are detected by the hash code of the raw path string, so only
                    // identical spellings merge. Embedded textures are counted but add no size.
                    var textureHash = textureFilePath.GetHashCode();

                    if (isEmbedded)
                    {
                        embeddedTextures.Add(textureHash);
                        return;
                    }

                    if (externalTextures.Contains(textureHash))
                        return;

                    externalTextures.Add(textureHash);

                    sizeInMb += textureFileInfo.Length / MEGA_BYTE_FACTOR;

                    // The cancellation stops the native walk; the OperationCanceledException it
                    // raises is caught below.
                    if (sizeInMb > MaxFbxImportFileSizeMb)
                        operation.Cancel();
                }, token);
            }
            catch (OperationCanceledException exception)
            {
                // Only cancellation of this method's linked token is turned into false; any other
                // cancellation is rethrown.
                if (exception.CancellationToken.Equals(token))
                {
                    totalSize = sizeInMb;
                    externalTextureCount = externalTextures.Count;
                    embeddedTextureCount = embeddedTextures.Count;

                    return false;
                }

                throw;
            }

            totalSize = sizeInMb;
            externalTextureCount = externalTextures.Count;
            embeddedTextureCount = embeddedTextures.Count;

            // On a complete walk, the total is compared once more; for example, 500 MB of FBX plus
            // 20 MB of textures gives 520 > 512, which is false.
            return sizeInMb <= MaxFbxImportFileSizeMb;
        }

        private static bool ValidatePolygonCount(IntPtr scenePtr, CancellationTokenSource operation, out int polygonCount)
        {
            var totalPolygons = 0;
            var token = operation.Token;

            try
            {
                FbxImporter.SceneNodesPolygonIterator(scenePtr, (_, numPolygons) =>
                {
                    totalPolygons += numPolygons;

                    // Only cancel AFTER totalPolygons has been checked.
                    if (totalPolygons > MaxFbxImportPolygonCount)
                        operation.Cancel();
                }, token);
            }
            catch (OperationCanceledException exception)
            {
                if (exception.CancellationToken.Equals(token))
                {
                    polygonCount = totalPolygons;

                    return false;
                }

                throw;
            }

            polygonCount = totalPolygons;

            // Reaching exactly MaxFbxImportPolygonCount passes; one polygon more fails.
            return totalPolygons <= MaxFbxImportPolygonCount;
        }
   }

    public class FbxValidatorResult
    {
        public bool IsValid { get; private set; }
        public string ErrorMessage { get; private set; }
        public FbxFileProperties FileProperties { get; private set; } = new();

        public static FbxValidatorResult Invalid(string errorMessage)
        {
            // An invalid result keeps IsValid false and an all-zero FileProperties, so callers can
            // read properties without a null check.
            return new FbxValidatorResult {ErrorMessage = errorMessage};
        }

        /// <summary>
        /// A valid result leaves ErrorMessage null.
        /// </summary>
        public static FbxValidatorResult Valid(double totalSize, int externalTextureCount, int embeddedTextureCount, int polygonCount)
        {
            return new FbxValidatorResult
            {
                IsValid = true,
                FileProperties = new FbxFileProperties
                {
                    TotalSize = totalSize,
                    ExternalTextureCount = externalTextureCount,
                    EmbeddedTextureCount = embeddedTextureCount,
                    PolygonCount = polygonCount
                }
            };
        }
    }

    public class FbxFileProperties
    {
        public double TotalSize { get; internal set; }
        public int ExternalTextureCount { get; internal set; }
        public int EmbeddedTextureCount { get; internal set; }
        public int PolygonCount { get; internal set; }
    }
}
