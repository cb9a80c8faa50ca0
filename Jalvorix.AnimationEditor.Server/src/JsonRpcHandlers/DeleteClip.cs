/*
 * Deletes an animation clip from the item indexer and then from the motion engine world, and
 * reports which clip the client should show next.
 */
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class DeleteClip
{
    /// <summary>
    /// The world deletion only runs when the indexer removal succeeded.
    /// </summary>
    public static Result Handle(
        ItemIndexer itemIndexer,
        MotionEngineWorld motionEngineWorld,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // Guid.Empty is rejected because it marks a ClipId that was left unset.
        if (parameters.ClipId == Guid.Empty)
        {
            throw new ArgumentException("ClipId cannot be empty", nameof(parameters.ClipId));
        }

        // The indexer proposes nextClip as it removes the clip; the proposal is dropped below
        // unless both removals succeed.
        var (deleted, nextClip) = itemIndexer.RemoveIndexedAnimationClip(parameters.ClipId);
        
        if (deleted)
        {
            deleted = motionEngineWorld
            .DeleteAnimationClip(
                parameters.ClipId
            );
        }

        // NextClipId is null when either step fails, including the case where the indexer entry is
        // already gone but the world deletion returned false.
        return new Result()
        {
            NextClipId = deleted
            ? nextClip
            : null
        };
    }


    public sealed class Parameters {
        public Guid ClipId { get; init; }
    }

    public sealed class Result {
        public Guid? NextClipId { get; init; }
    }
}
