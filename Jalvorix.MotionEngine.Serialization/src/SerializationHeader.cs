/*
 * Describes the header of a serialized scene: its format version, scene overview, and lists of
 * model, clip and clip-segment entries. FromJsonNode takes an already parsed JSON object and
 * checks the shape of each expected property. Any mismatch throws InvalidOperationException. Only
 * after these checks does it deserialize each section with the caller's options.
 */
#pragma warning disable CA1307 // String comparing

namespace Jalvorix.MotionEngine.Serialization;

using System;
using System.Collections.Generic;

public sealed class SerializationHeader
{
    public required Jalvorix.MotionEngine.MotionEngine.SceneOverview SceneOverview { get; set; }

    public string FormatVersion { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so code that builds a header by hand without setting this never
    /// sees null.
    /// </summary>
    public IReadOnlyList<ModelHeaderInfo> Models { get; init; } = [];

    public IReadOnlyList<ClipHeaderInfo> Clips { get; init; } = [];

    public IReadOnlyList<ClipSegmentHeaderInfo> ClipSegments { get; set; } = [];

    public static SerializationHeader FromJsonNode(System.Text.Json.Nodes.JsonNode node, System.Text.Json.JsonSerializerOptions options = null)
    {
        if (node.GetValueKind() != System.Text.Json.JsonValueKind.Object)
        { throw new InvalidOperationException("Invalid JSON format."); }

        var rootObject = node.AsObject();
        // formatVersion must be present as a string that is not blank. A value that is only
        // whitespace is rejected the same way as a missing one.
        if (!rootObject.TryGetPropertyValue("formatVersion", out var formatVersionNode) || formatVersionNode.GetValueKind() != System.Text.Json.JsonValueKind.String || String.IsNullOrWhiteSpace(formatVersionNode.GetValue<string>()))
        { throw new InvalidOperationException("Missing or invalid 'formatVersion' property."); }
        // sceneOverview may be absent, which leaves sceneOverviewNode null. Only a present value
        // that is not an object is rejected.
        if (rootObject.TryGetPropertyValue("sceneOverview", out var sceneOverviewNode) && sceneOverviewNode.GetValueKind() != System.Text.Json.JsonValueKind.Object)
        { throw new InvalidOperationException("Missing or invalid 'sceneOverview' property."); }
        if (!rootObject.TryGetPropertyValue("models", out var modelsNode) || modelsNode.GetValueKind() != System.Text.Json.JsonValueKind.Array)
        { throw new InvalidOperationException("Missing or invalid 'models' property."); }
        if (!rootObject.TryGetPropertyValue("clips", out var clipsNode) || clipsNode.GetValueKind() != System.Text.Json.JsonValueKind.Array)
        { throw new InvalidOperationException("Missing or invalid 'clips' property."); }

        // clipSegments is optional. The null check lets an explicit JSON null pass as if the
        // property were absent.
        if (rootObject.TryGetPropertyValue("clipSegments", out var clipSegmentsNode) && clipSegmentsNode != null && clipSegmentsNode.GetValueKind() != System.Text.Json.JsonValueKind.Array)
        { throw new InvalidOperationException("Invalid 'clipSegments' property."); }

        var result = new SerializationHeader
        {
            FormatVersion = formatVersionNode.GetValue<string>(),
            SceneOverview = System.Text.Json.JsonSerializer.Deserialize<Jalvorix.MotionEngine.MotionEngine.SceneOverview>(sceneOverviewNode, options),
            Models = System.Text.Json.JsonSerializer.Deserialize<List<ModelHeaderInfo>>(modelsNode, options),
            Clips = System.Text.Json.JsonSerializer.Deserialize<List<ClipHeaderInfo>>(clipsNode, options),
        };
        // When clipSegments is absent or null, the property becomes an empty list rather than
        // null.
        result.ClipSegments = (clipSegmentsNode != null ? System.Text.Json.JsonSerializer.Deserialize<List<ClipSegmentHeaderInfo>>(clipSegmentsNode, options) : null) ?? [];

        return result;
    }
}

/// <summary>
/// Element type of Models, read from each item of the models array.
/// </summary>
public sealed record ModelHeaderInfo(
    string FilePath,
    string Name
);

/// <summary>
/// Element type of Clips, with the clip length given in seconds as a float.
/// </summary>
public sealed record ClipHeaderInfo(
    string FilePath,
    string Name,
    float DurationInSeconds
);

/// <summary>
/// Element type of ClipSegments, linking a clip id to a file path.
/// </summary>
public sealed record ClipSegmentHeaderInfo(
    string ClipId,
    string FilePath
);
