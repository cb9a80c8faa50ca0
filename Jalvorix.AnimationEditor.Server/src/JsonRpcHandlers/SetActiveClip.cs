/*
 * Resolves a clip id string to an indexed clip and wraps it, together with the indexer and the
 * world's view, in a new ClipIndexer for the caller.
 */
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class SetActiveClip
{
    public class ClipParameters
    {
        public string ClipId { get; init; }

        public override string ToString()
        {
            return $"ClipId: {ClipId}";
        }
        
        
        public static ClipParameters BuildFrom(string clipId)
        {
            return new ClipParameters()
            {
                ClipId = clipId
            };
        }
    }
    
    
    public static ClipIndexer Handle(ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, ClipParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // Null, empty or whitespace ids are rejected before the lookup; an id absent from the
        // indexer throws InvalidOperationException instead of returning null.
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.ClipId);

        if (!itemIndexer.TryGetIndexedClip(parameters.ClipId, out var indexedClip))
            throw new InvalidOperationException($"Clip with given id '{parameters.ClipId}' cannot be found");
        
        return new ClipIndexer(
            indexedClip.Id,
            indexedClip.IndexedClip, 
            itemIndexer,
            motionEngineWorld.WorldView);

    }
}
