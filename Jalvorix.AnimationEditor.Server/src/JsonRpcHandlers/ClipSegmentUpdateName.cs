/*
 * Renames an existing clip segment found by Id; no other field is touched.
 */
using Jalvorix.AnimationEditor.Server.Models;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ClipSegmentUpdateName
{
    /// <summary>
    /// The Id is looked up first; an unknown Id throws before the name is checked.
    /// </summary>
    public static void Handle(
        ItemIndexer itemIndexer,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Id);

        if (!itemIndexer.TryGetIndexedClipSegment(parameters.Id, out var index))
            throw new InvalidOperationException($"ClipSegment with given id '{parameters.Id}' cannot be found");

        // A null, empty or whitespace name is rejected, so a segment always keeps some visible
        // name.
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Name);
        var clipSegment = index.ClipSegment;
        clipSegment.Name = parameters.Name;
    }

    public class Parameters
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
    }
}
