/*
 * Creates a clip segment on a track of the active clip and registers it with the motion engine
 * world and the item indexer. The request is validated before the active clip is checked, so a
 * malformed request fails even when no clip is set. The response is read back from the new
 * segment's properties.
 */
using Jalvorix.AnimationEditor.Server.Models;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ClipSegmentCreate
{
    /// <summary>
    /// Both registrations must happen; later lookups by Id go through itemIndexer.
    /// </summary>
    public static SegmentInfo Handle(
        ClipIndexer? activeClip,
        ItemIndexer itemIndexer,
        MotionEngine.MotionEngine.MotionEngineWorld motionEngineWorld,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TrackId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Name);
        ArgumentNullException.ThrowIfNull(parameters.Ticks);
        // Ticks must hold exactly two values. The default empty array fails here.
        ArgumentOutOfRangeException.ThrowIfNotEqual(parameters.Ticks.Length, 2);
        // The start must be strictly less than the end: [10, 20] is accepted, while [20, 20] and
        // [30, 20] are rejected.
        if (parameters.Ticks[0] >= parameters.Ticks[1])
            throw new ArgumentException("Segment is illshaped. Start must be less than end.", nameof(parameters));

        if (activeClip is null)
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");

        var segmentRange = new TimeRange(TimeStruct.FromTicks(parameters.Ticks[0]), TimeStruct.FromTicks(parameters.Ticks[1]));
        // The Id is a fresh GUID in hyphenated "D" form, so each call creates a distinct segment
        // even when the name is the same.
        var clipSegment = new Jalvorix.MotionEngine.MotionEngine.ClipSegment(
            Guid.NewGuid().ToString("D"),
            activeClip.Clip,
            parameters.TrackId,
            parameters.Name)
        {
            Range = segmentRange,
            ApplyLoopMagic = parameters.ApplyLoopMagic,
            ApplyClosedLoop = parameters.ApplyClosedLoop,
            ApplyLockAxis = parameters.ApplyLockAxis,
            ApplyStartFromOrigin = parameters.ApplyStartFromOrigin,
            TransitionTimeTicks = parameters.TransitionTimeTicks
        };

        motionEngineWorld.Add(clipSegment);
        // The segment is cached under its own Id, the same string that goes back to the client in
        // SegmentInfo.
        itemIndexer.CacheWithKey(clipSegment, clipSegment.Id);

        // Start and End come back as raw ticks taken from the stored TimeRange.
        return new SegmentInfo()
        {
            Id = clipSegment.Id,
            TrackId = clipSegment.TrackId,
            Name = clipSegment.Name,
            Start = clipSegment.Range.Start.Ticks,
            End = clipSegment.Range.End.Ticks,
            ApplyLoopMagic = clipSegment.ApplyLoopMagic,
            ApplyLockAxis = clipSegment.ApplyLockAxis,
            ApplyClosedLoop = clipSegment.ApplyClosedLoop,
            ApplyStartFromOrigin = clipSegment.ApplyStartFromOrigin,
            TransitionTimeTicks = clipSegment.TransitionTimeTicks
        };
    }

    /// <summary>
    /// A null TransitionTimeTicks is stored as it is. The flags default to false.
    /// </summary>
    public class Parameters
    {
        public string? TrackId { get; init; }
        public string? Name { get; init; }
        public bool ApplyLoopMagic { get; set; } = false;
        public bool ApplyClosedLoop { get; set; } = false;
        public bool ApplyStartFromOrigin { get; set; } = false;
        public bool ApplyLockAxis { get; set; } = false;
        public long? TransitionTimeTicks { get; set; } = null;
        public long[] Ticks { get; set; } = Array.Empty<long>();
    }
}
