/*
 * Reads a legacy JSON scene from a local folder, bakes it at a fixed frame step and builds a
 * motion engine world from the baked view. It then indexes every entity node and clip in an
 * indexer under its id string. Progress is reported as 0 before reading and 100 after indexing.
 * The caller gets the world, the filled indexer and the number of clips indexed.
 */
using Jalvorix.AnimationEditor.StudioToMotionEngine;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.StudioFileReader;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using Serilog;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ImportLocalStudioSceneFromJsonFolder
{
    public static async Task<(MotionEngineWorld World, ItemIndexer indexer, int indexedClips)> HandleAsync(
        ILogger logger,
        string folderPath,
        double fps,
        Action<float, string> notifyProgress,
        CancellationToken cancellationToken)
    {
        logger.Information("Loading from local folder: {FolderPath}", folderPath);

        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
            // Zero or negative fps is rejected here, before 1/fps below could give infinity or a
            // negative step.
            if (fps <= 0)
                throw new ArgumentOutOfRangeException(nameof(fps), "Framerate must be greater than 0");


            notifyProgress(0,
                "importLocalStudioSceneFromJsonFolder: " + folderPath);
                
            var world = await LegacyModelReader.ReadWorldFromJson(logger, folderPath, cancellationToken); 
            // The step is one frame's duration: at 30 fps, 1/30 gives about 0.0333 seconds.
            var bakedWorldView = BakeConverter.Convert(world, TimeStruct.FromSeconds(1/fps));

            
            var motionEngineWorld = MotionEngineWorld.ConstructFromWorldView(bakedWorldView);
            var indexer = new ItemIndexer();

            foreach(var entityId in bakedWorldView.GetItems<EntityId>())
            {
                indexer.CacheWithKey(entityId.Node, entityId.Id.ToString());

                // The node takes the id it was just indexed under, so its key and its own Id
                // match.
                entityId.Node.Id = entityId.Id;
            }

            var amount = 0;
            foreach (var clipId in bakedWorldView.GetItems<ClipId>())
            {
                amount++;
                indexer.CacheWithKey(clipId.Clip, clipId.Id.ToString());

                clipId.Clip.Id = clipId.Id;
            }

            notifyProgress(100,
                "importLocalStudioSceneFromJsonFolder: Done");

            return (motionEngineWorld,  indexer, amount);
        }
        catch(Exception e)
        {
            // Any failure, validation included, is logged with the folder and rethrown unchanged.
            logger.Error(e, "Error loading from local folder: {FolderPath}", folderPath);
            throw;
        }
    }
}
