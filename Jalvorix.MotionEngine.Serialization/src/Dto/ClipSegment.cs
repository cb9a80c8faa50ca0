namespace Jalvorix.MotionEngine.Serialization.Dto;

/// <summary>
/// Serialized form of one segment of a clip.
/// </summary>
public record ClipSegment
{
    /// <summary>
    ///     Id for combining the <see cref="MotionSegment" /> & <see cref="ClipTrack"></see>
    ///     in the <see cref="AnimationClip"></see> into a super segment
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    ///     Id for grouping several <see cref="MotionSegment" />
    ///     in the <see cref="AnimationClip"></see>
    /// </summary>
    public required string TrackId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Defaults to an empty array, never null, when absent.
    /// </summary>
    public long[] Ticks { get; init; } = Array.Empty<long>();
    public bool ApplyLoopMagic { get; init; }
    public bool ApplyClosedLoop { get; init; }
    public bool ApplyStartFromOrigin { get; init; }
    public bool ApplyLockAxis { get; init; }
    /// <summary>
    /// Null means no transition time was given; a value is a tick count like Ticks.
    /// </summary>
    public long? TransitionTimeTicks { get; init; }
}
