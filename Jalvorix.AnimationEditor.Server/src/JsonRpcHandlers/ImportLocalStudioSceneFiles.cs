/*
 * Loads one scene from a local studio database into a new MotionEngineWorld. It reads the legacy
 * world for the given team, project and scene and bakes it with a 1/fps time step. It then builds
 * the world from the baked view and indexes every node and clip under the id string from its
 * EntityId or ClipId item. Progress is reported only at 0 and 100. The call returns the world, the
 * indexer and the number of clips found.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Jalvorix.AnimationEditor.StudioToMotionEngine;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.StudioFileReader;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using Serilog;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ImportLocalStudioSceneFiles
{
    public static async Task<(MotionEngineWorld world, ItemIndexer index, int amountOfClips)> HandleAsync(ILogger logger,
        string persistencePath, string teamId, string projectId, string sceneId, double fps, Action<float, string> notifyProgress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(persistencePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(teamId);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sceneId);
        // Zero and negative rates are rejected, which keeps the 1 / fps step below finite and
        // positive.
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps), "Framerate must be greater than 0");

        logger.Information("Loading local database: {PersistencePath}", persistencePath);

        notifyProgress(0, $"LoadFileAsync: {Path.GetFileName(persistencePath)}");

        var legacyWorld = await LegacyModelReader.ReadWorldFromDatabase(logger, persistencePath, teamId, projectId, sceneId);
        // The bake step is one frame long, e.g. fps 30 gives about 33.3 ms.
        IWorldView worldView = BakeConverter.Convert(legacyWorld, TimeStruct.FromSeconds(1 / fps));

        var world = MotionEngineWorld.ConstructFromWorldView(worldView);
        var indexer = new ItemIndexer();
        foreach (var node in worldView.GetItems<EntityId>())
        {
            indexer.CacheWithKey(node.Node, node.Id.ToString());
            // Copying the id onto the node keeps its own Id equal to the key it is indexed under.
            node.Node.Id = node.Id;
        }

        var amountOfClips = 0;
        foreach (var clip in worldView.GetItems<ClipId>())
        {
            amountOfClips++;
            indexer.CacheWithKey(clip.Clip, clip.Id.ToString());
            // Clips get the same treatment as nodes, and each one adds to the count returned to
            // the caller.
            clip.Clip.Id = clip.Id;
        }

        notifyProgress(100, "LoadFileAsync: Done");
        return (world, indexer, amountOfClips);
    }
}
