/*
 * Removes a batch of keys, named by their ids, from one float channel curve of the active clip and
 * returns the parent curve re-evaluated at the requested FPS. Every id is resolved through the
 * clip's key index before any key is touched, so an unknown id throws while the curve is still
 * unchanged. Each resolved key is then taken out of the curve's key list and its id dropped from
 * the clip's index, in request order.
 */
using Jalvorix.AnimationEditor.Server.dto;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;


public static class BatchDeleteCurveKey
{
    /// <summary>
    /// Request body: the five strings locate one channel curve, FPS is the sampling rate for the
    /// returned evaluation, and KeyIds lists the keys to remove.
    /// </summary>
    public class Parameters
    {
        public required string Layer { get; set; }
        public required string TargetId { get; set; }
        public required string Node { get; set; }
        public required string Property { get; set; }
        public required string Channel { get; set; }
        public required float FPS { get; set; }

        public required string[] KeyIds { get; set; }
    }

    public static EvaluatedCurveDto Handle(ClipIndexer activeClip, Parameters parameters)
    {
        // All arguments are checked before the active clip, so a malformed request fails with an
        // argument error even when no clip is set; an empty KeyIds array passes and only
        // re-evaluates the curve.
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(parameters.KeyIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        foreach (var keyId in parameters.KeyIds)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        }
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(parameters.FPS, 0f);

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

        var keyIndices = new AnimationCurveKeyIndex[parameters.KeyIds.Length];
        for (var i = 0; i < parameters.KeyIds.Length; i++)
        {
            var keyId = parameters.KeyIds[i];
            if (!activeClip.TryGetIndexedCurveKey(curveIndex.IndexedCurve, keyId, out var keyIndex))
            {
                throw new ArgumentException($"Cannot find key for index '{keyId}'");
            }
            keyIndices[i] = keyIndex;
        }

        // The channel curve is assumed to be a SimpleFloatCurve; the cast throws for any other
        // curve type.
        var simpleFloatCurve = (Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleFloatCurve)curveIndex.IndexedCurve;
        for (var i = 0; i < keyIndices.Length; i++)
        {
            simpleFloatCurve.Keys.Remove(keyIndices[i].IndexedKey);
            activeClip.RemoveCurveKeyIndex(curveIndex.IndexedCurve, keyIndices[i].Id);
        }

        // Property is compared ordinally and case-sensitively; for "rotation" the parent is cast
        // to a vector3 curve and evaluated into quaternions, otherwise the generic builder is
        // used.
        if (parameters.Property.Equals("rotation"))
        {
            return EvaluatedCurveDto.BuildQuaternionFrom((Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleVector3Curve)curveIndex.IndexedParentCurve, parameters.FPS);
        }

        return EvaluatedCurveDto.BuildFrom(curveIndex.IndexedParentCurve, parameters.FPS);
    }
}
