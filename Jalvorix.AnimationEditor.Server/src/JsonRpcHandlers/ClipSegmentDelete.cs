/*
 * Deletes a clip segment by Id, removing it from the motion engine world first and then from the
 * item indexer.
 */
using Jalvorix.AnimationEditor.Server.Models;
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ClipSegmentDelete
{
    public static void Handle(
        ItemIndexer itemIndexer,
        MotionEngine.MotionEngine.MotionEngineWorld motionEngineWorld,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Id);

        // An unknown Id throws before anything is removed.
        if (!itemIndexer.TryGetIndexedClipSegment(parameters.Id, out var index))
            throw new InvalidOperationException($"ClipSegment with given id '{parameters.Id}' cannot be found");

        // The segment object is removed from the world, and then the index entry is dropped by its
        // Id.
        motionEngineWorld.RemoveClipSegment(index.ClipSegment);
        itemIndexer.RemoveIndexedClipSegment(index.Id);
    }

    public class Parameters
    {
        public string? Id { get; set; }
    }
}
