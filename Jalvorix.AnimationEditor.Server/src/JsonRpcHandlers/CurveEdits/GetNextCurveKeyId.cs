/*
 * Hands out new key ids for one channel curve of the active clip and reserves them, so that
 * InsertCurveKey will accept them. After the usual argument checks and curve lookup, it calls the
 * clip's reservation method once per requested id and returns the ids in the order they were
 * produced.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.AnimX;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;

public static class GetNextCurveKeyId
{
    public class Parameters
    {
        /// <summary>
        /// layer name
        /// </summary>
        public required string Layer { get; set; }
        /// <summary>
        /// animation clip id
        /// </summary>
        public required string TargetId { get; set; }
        /// <summary>
        /// node id
        /// </summary>
        public required string Node { get; set; }
        /// <summary>
        /// attribute name
        /// </summary>
        public required string Property { get; set; }
        /// <summary>
        /// component/channel name
        /// </summary>
        public required string Channel { get; set; }
        /// <summary>
        /// number of ids to reserved for more traffic optimization
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Builds a request for exactly one id, the smallest Count the handler accepts.
        /// </summary>
        public static Parameters BuildFrom(string layer, string targetId, string node, string property, string channel)
        {
            return new Parameters
            {
                Layer = layer,
                TargetId = targetId,
                Node = node,
                Property = property,
                Channel = channel,
                Count = 1,
            };
        }
    }

    public static ReservedCurveKeyDto Handle(ClipIndexer activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        // Count is not marked required, so a request that omits it arrives as 0 and is refused
        // here; at least 1 is needed.
        ArgumentOutOfRangeException.ThrowIfLessThan(parameters.Count, 1);

        if (activeClip == null)
        {
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
        }

        if (!activeClip.TryGetCurve(
            parameters.Layer,
            parameters.TargetId,
            parameters.Node,
            parameters.Property,
            parameters.Channel,
            out var curveIndex) || curveIndex == null)
        {
            throw new ArgumentException($"Cannot find curve for index '{parameters.Layer}/{parameters.TargetId}/{parameters.Node}/{parameters.Property}/{parameters.Channel}' in {activeClip.ClipId}");
        }

        // Each call to GetNextReservedCurveKeyId yields one id, so a Count of 3 returns an array
        // of three ids from three successive calls.
        var keys = new string[parameters.Count];
        for (int i = 0; i < parameters.Count; i++)
        {
            keys[i] = activeClip.GetNextReservedCurveKeyId(curveIndex.IndexedCurve);
        }
        return new ReservedCurveKeyDto(keys);
    }
}
