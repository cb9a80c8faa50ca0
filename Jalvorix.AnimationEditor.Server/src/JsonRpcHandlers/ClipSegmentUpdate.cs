/*
 * Replaces every editable field of an existing clip segment, looked up by Id. TrackId and Id stay
 * as they are.
 */
using Jalvorix.AnimationEditor.Server.Models;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ClipSegmentUpdate
{
    /// <summary>
    /// The Id lookup runs before Name and Ticks are validated, so an unknown Id raises
    /// InvalidOperationException even if the rest of the request is also bad.
    /// </summary>
    public static void Handle(
        ItemIndexer itemIndexer,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Id);

        if (!itemIndexer.TryGetIndexedClipSegment(parameters.Id, out var index))
            throw new InvalidOperationException($"ClipSegment with given id '{parameters.Id}' cannot be found");

        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Name);
        ArgumentNullException.ThrowIfNull(parameters.Ticks);
        ArgumentOutOfRangeException.ThrowIfNotEqual(parameters.Ticks.Length, 2);
        // Start must be strictly below end, the same rule ClipSegmentCreate applies.
        if (parameters.Ticks[0] >= parameters.Ticks[1])
            throw new ArgumentException("Segment is illshaped. X must be less than Y.", nameof(parameters));

        // Every validation is done before the first assignment, so a rejected request changes
        // nothing.
        var clipSegment = index.ClipSegment;
        clipSegment.Name = parameters.Name;
        clipSegment.Range = new TimeRange(
            TimeStruct.FromTicks(parameters.Ticks[0]),
            TimeStruct.FromTicks(parameters.Ticks[1])
        );
        // Each flag is overwritten. A flag left out of the request falls back to false and clears
        // a flag that was set before.
        clipSegment.ApplyLoopMagic = parameters.ApplyLoopMagic;
        clipSegment.ApplyClosedLoop = parameters.ApplyClosedLoop;
        clipSegment.ApplyStartFromOrigin = parameters.ApplyStartFromOrigin;
        clipSegment.ApplyLockAxis = parameters.ApplyLockAxis;
        // A null value here replaces any transition time that was set before.
        clipSegment.TransitionTimeTicks = parameters.TransitionTimeTicks;
    }

    public class Parameters
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public bool ApplyLoopMagic { get; set; } = false;
        public bool ApplyClosedLoop { get; set; } = false;
        public bool ApplyStartFromOrigin { get; set; } = false;
        public bool ApplyLockAxis { get; set; } = false;
        public long? TransitionTimeTicks { get; set; } = null;
        public long[] Ticks { get; set; } = Array.Empty<long>();
    }
}
