/*
 * Pairs an AnimatablePath with the Guid of a model for serialization. FromClipTarget takes the
 * path from the engine's ClipTarget and uses the given model id as the target.
 */
using System;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;

namespace Jalvorix.MotionEngine.Serialization.Dto;

public class ClipTarget
{
    public required AnimatablePath Path { get; init; }

    public required Guid Target { get; init; }

    public static ClipTarget FromClipTarget(MotionEngine.ClipTarget target, Guid modelId)
    {
        // A null target throws before any property is read.
        ArgumentNullException.ThrowIfNull(target, nameof(target));
        return new ClipTarget()
               {
                     Path   = target.Path,
                     Target = modelId
               };
    }
}
