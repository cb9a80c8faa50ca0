/*
 * Returns the value of one float curve of the active clip at a single time. The curve is found by
 * the same five-part layer/target/node/property/channel key that the whole-curve evaluation uses.
 * Handle checks each key part, then requires an active clip, then looks up the curve. The tick
 * count is turned into a TimeStruct and passed to the curve's Evaluate.
 */
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;
using System;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class EvaluateCurveAtTime
{
    public class Parameters
    {
        public string Layer { get; set; }
        public string TargetId { get; set; }
        public string Node { get; set; }
        public string Property { get; set; }
        public string Channel { get; set; }
        /// <summary>
        /// Raw tick count with no range check here, so negative or past-the-end times go straight
        /// to the curve's Evaluate.
        /// </summary>
        public long TimeInTicks { get; set; }

        public static EvaluateCurveAtTime.Parameters BuildFrom(string layer, string targetId, string node, string property, string channel, long timeInTicks)
        {
            return new EvaluateCurveAtTime.Parameters()
            {
                Layer = layer,
                TargetId = targetId,
                Node = node,
                Property = property,
                Channel = channel,
                TimeInTicks = timeInTicks
            };
        }
    }

    /// <summary>
    /// Validation order matters to callers: a blank key part fails with ArgumentException before a
    /// missing active clip is reported.
    /// </summary>
    public static float Handle(ClipIndexer? activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer, $"{nameof(parameters)}.{nameof(Parameters.Layer)}");
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId, $"{nameof(parameters)}.{nameof(Parameters.TargetId)}");
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node, $"{nameof(parameters)}.{nameof(Parameters.Node)}");
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property, $"{nameof(parameters)}.{nameof(Parameters.Property)}");
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel, $"{nameof(parameters)}.{nameof(Parameters.Channel)}");

        if (activeClip == null)
        {
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
        }

        // A successful lookup that yields a null index still counts as not found.
        if (!activeClip.TryGetCurve(parameters.Layer, parameters.TargetId, parameters.Node, parameters.Property, parameters.Channel, out var curveIndex) || curveIndex == null)
        {
            throw new ArgumentException($"Cannot find curve for index '{parameters.Layer}/{parameters.TargetId}/{parameters.Node}/{parameters.Property}/{parameters.Channel}' in {activeClip.ClipId}");
        }

        // The cast requires the indexed curve to be a SimpleFloatCurve, or it throws
        // InvalidCastException.
        return ((SimpleFloatCurve)curveIndex.IndexedCurve).Evaluate(TimeStruct.FromTicks(parameters.TimeInTicks));
    }

}
