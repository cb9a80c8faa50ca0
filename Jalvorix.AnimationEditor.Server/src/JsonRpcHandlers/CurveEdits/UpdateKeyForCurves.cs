/*
 * Applies one key edit per channel of the same layer, target, node and property by delegating each
 * edit to UpdateCurveKey.Handle. It returns the evaluated curve from the last channel processed.
 */
using Jalvorix.AnimationEditor.Server.dto;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;

public static class UpdateKeyForCurves
{
    public class Parameters
    {
        public string Layer { get; set; }
        public string TargetId { get; set; }
        public string Node { get; set; }
        public string Property { get; set; }
        public float FPS { get; set; }

        public required Dictionary<string, AnimationKeyDto> Channels { get; set; }
    }

    public static EvaluatedCurveDto Handle(ClipIndexer? activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentNullException.ThrowIfNull(parameters.Channels);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(parameters.FPS, 0);

        if (activeClip is null)
        {
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
        }

        EvaluatedCurveDto? evaluatedCurveDto = null;
        // Channels are handled one at a time. If one fails, the edits already applied to earlier
        // channels stay in place.
        foreach (var (channel, key) in parameters.Channels)
        {
            var subParams = new UpdateCurveKey.Parameters
            {
                Layer = parameters.Layer,
                TargetId = parameters.TargetId,
                Node = parameters.Node,
                Property = parameters.Property,
                Channel = channel,
                FPS = parameters.FPS,
                Key = key
            };

            // Each call overwrites the previous result, so only the last channel's evaluation is
            // returned. Channel names are validated inside UpdateCurveKey.
            evaluatedCurveDto = UpdateCurveKey.Handle(activeClip, subParams);
        }

        // An empty Channels dictionary leaves the result null and ends here.
        if (evaluatedCurveDto is null)
        {
            throw new InvalidOperationException("No curve was updated. Did you forget to pass any channels?");
        }

        return evaluatedCurveDto;
    }
}
