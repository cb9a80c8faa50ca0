/*
 * Saves a motion engine world as a scene, either to a given folder or zip path, or through
 * HandleAsync. HandleAsync writes to a temp zip keyed by the scene id and then queues a file
 * record for syncing. It always overwrites and always writes a zip, and it records the file only
 * after a successful write. ObsoleteHandleAsync turns write errors into a failed result instead of
 * throwing.
 */
using System.IO.Compression;
using Jalvorix.AnimationEditor.Server.JsonRpcHandlers.FileSyncing;
using Jalvorix.AnimationEditor.Server.RpcModels;
using Jalvorix.MotionEngine.Serialization;
using Jalvorix.MotionEngine.Serialization.Targets;
using Serilog;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class SaveScene
{
    public class Parameters
    {
        public required Guid UserId { get; init; }
    }

    public static async Task<OperationResult> HandleAsync(
        ILogger logger,
        Parameters parameters,
        MotionEngine.MotionEngine.SceneOverview overview,
        MotionEngine.MotionEngine.MotionEngineWorld motionEngineWorld,
        CancellationToken cancellationToken = default)
    {
        // The overview must be present: its SceneId names the output path and its fields fill the
        // file record.
        ArgumentNullException.ThrowIfNull(overview);
        var destinationPath = SyncApiHandlers.GetTempFilePath(overview.SceneId, "telridex-scene");
        var obsoleteParameters = new ObsoleteParameters
        {
            SceneOverview = overview,
            DestinationPath = destinationPath,
            OverwriteExisting = true,
            UseZipTarget = true,
        };

        var result =
            await ObsoleteHandleAsync(logger, motionEngineWorld, obsoleteParameters, cancellationToken);
        // On failure no file record is saved or queued.
        if (!result.IsSuccessful)
        {
            return result;
        }

        // The record reuses the scene id as its Id and copies the name, clip count and import
        // details from the overview; Thumbnail is set to null.
        var fileInfo = new FileSyncing.FileInfo
        {
            Id = overview.SceneId,
            UserId = parameters.UserId,
            LocalPath = destinationPath,
            TimestampUtc = DateTimeOffset.UtcNow,
            SceneName = overview.SceneName,
            NoOfClips = overview.NoOfClips,
            Thumbnail = null,
            ImportTeamId = overview.ImportSource.TeamId,
            ImportProjectId = overview.ImportSource.ProjectId,
            ImportSceneId = overview.ImportSource.SceneId,
            ImportTimeUtc = overview.ImportSource.ImportTime,
        };

        await SyncApiHandlers.SaveFileInfoAndEnqueue(fileInfo);

        return result;
    }

    public class ObsoleteParameters
    {

        public required string DestinationPath { get; init; }
        
        public bool OverwriteExisting { get; init; }
        
        public bool UseZipTarget { get; init; }
        /// <summary>
        /// Nullable by type, yet ObsoleteHandleAsync throws when it is null.
        /// </summary>
        public MotionEngine.MotionEngine.SceneOverview? SceneOverview { get; init; }
    }
    
    public static async Task<OperationResult> ObsoleteHandleAsync(
        ILogger logger,  
        MotionEngine.MotionEngine.MotionEngineWorld motionEngineWorld,
        ObsoleteParameters parameters, 
        
        CancellationToken cancellationToken = default)
    {
        var destinationPath = parameters.DestinationPath;
        var overwriteExisting = parameters.OverwriteExisting;
        // This check sits outside the try, so a missing overview throws instead of returning a
        // failed result.
        ArgumentNullException.ThrowIfNull(parameters.SceneOverview);

        try
        {
            // The check runs only when overwriting is off. It looks for a file in zip mode and a
            // directory in folder mode, so a folder at a zip path does not block the save.
            if (!overwriteExisting)
            {
                bool exists =
                    parameters.UseZipTarget
                        ? File.Exists(destinationPath)
                        : Directory.Exists(destinationPath);

                if (exists)
                {
                    logger.Warning("Aborted save of current state. {DestinationPath} already exists and `overwriteExisting` is false", destinationPath);
                    return OperationResult.Failed(destinationPath + " already exists");
                }
            }

            ISerializeTargetManager targetManager;
            if (!parameters.UseZipTarget)
                targetManager = new FolderSerializeTargetManager(destinationPath, overwriteExisting);
            else
                targetManager = new ZipFileSerializeTargetManager(destinationPath, overwriteExisting);
            
            // The using declaration disposes the target manager when the try block ends, after
            // Serialize has been awaited.
            using var _ = targetManager;

            await WorldViewSerializer.Serialize(parameters.SceneOverview, motionEngineWorld.WorldView, targetManager, cancellationToken);
        }
        catch (Exception e)
        {
            // Errors from creating the target or from serializing are logged and returned as a
            // failed result carrying the exception message.
            logger.Error(e, "Failed to save current state to {FolderPath}", destinationPath);
            return OperationResult.Failed(e.Message);
        }

        return OperationResult.Ok;
    }
}
