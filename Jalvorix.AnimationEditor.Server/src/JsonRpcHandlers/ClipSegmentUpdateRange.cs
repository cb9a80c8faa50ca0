/*
 * Moves an existing clip segment to a new tick range, leaving its name, flags and track untouched.
 */
using Jalvorix.AnimationEditor.Server.Models;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ClipSegmentUpdateRange
{
    /// <summary>
    /// The Id is resolved before Ticks is validated, so an unknown Id is reported first.
    /// </summary>
    public static void Handle(
        ItemIndexer itemIndexer,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Id);

        if (!itemIndexer.TryGetIndexedClipSegment(parameters.Id, out var index))
            throw new InvalidOperationException($"ClipSegment with given id '{parameters.Id}' cannot be found");

        // Exactly two ticks are required; the default empty array fails here.
        ArgumentNullException.ThrowIfNull(parameters.Ticks);
        ArgumentOutOfRangeException.ThrowIfNotEqual(parameters.Ticks.Length, 2);
        // The start must be strictly before the end; equal ticks count as an empty segment and are
        // rejected.
        if (parameters.Ticks[0] >= parameters.Ticks[1])
            throw new ArgumentException("Segment is illshaped. X must be less than Y.", nameof(parameters));

        var clipSegment = index.ClipSegment;
        // The range is replaced as a whole with a new TimeRange built from the two tick values.
        clipSegment.Range = new TimeRange(
            TimeStruct.FromTicks(parameters.Ticks[0]),
            TimeStruct.FromTicks(parameters.Ticks[1])
        );
    }

    public class Parameters
    {
        public string? Id { get; set; }
        public long[] Ticks { get; set; } = Array.Empty<long>();
    }
}
