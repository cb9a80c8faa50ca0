/*
 * Wire form of a clip segment: Start and End are raw ticks, and the flags and transition time
 * mirror the segment's properties.
 */
namespace Jalvorix.AnimationEditor.Server.Models;

public class SegmentInfo
{
    public string? Id { get; init; }
    public string? TrackId { get; set; }
    public string? Name { get; init; }
    public long Start { get; set; }
    public long End { get; set; }
    public bool ApplyLoopMagic { get; set; } = false;
    public bool ApplyClosedLoop { get; set; } = false;
    public bool ApplyStartFromOrigin { get; set; } = false;
    public bool ApplyLockAxis { get; set; } = false;
    public long? TransitionTimeTicks { get; set; } = null;
}
