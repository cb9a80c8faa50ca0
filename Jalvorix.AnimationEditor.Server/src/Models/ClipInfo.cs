/*
 * Describes an animation clip for the client: its source, the ids of the targets it animates, its
 * segments and a duration.
 */
using System.Collections.Generic;
using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.AnimationEditor.Server.Models;

public class ClipInfo
{
    public string? Id { get; init; }
    public string? Name { get; init; }
    public AnimationClipSource? ClipSource { get; init; }
    /// <summary>
    /// Target ids are kept in a set, so adding the same id again has no effect.
    /// </summary>
    public HashSet<string> TargetIds { get; init; } = new();
    public List<SegmentInfo> Segments { get; init; } = new();

    public double Duration { get; set; }

    public override string ToString()
    {
        return $"{Name} ({Id})";
    }
}
