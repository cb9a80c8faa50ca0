/*
 * Deletes a single key, named by id, from one float channel curve of the active clip and returns
 * the parent curve re-evaluated at the requested FPS. The handler checks the arguments, requires
 * an active clip, and finds the curve and then the key through the clip's index. It then removes
 * the key object from the curve and finally drops its id from the index.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;

public class DeleteCurveKey
{
    public class Parameters
    {
        public required string Layer { get; set; }
        public required string TargetId { get; set; }
        public required string Node { get; set; }
        public required string Property { get; set; }
        public required string Channel { get; set; }
        public required float FPS { get; set; }

        public required string KeyId { get; set; }

        /// <summary>
        /// Builds a request from the lookup strings and key id, with FPS fixed at 30, the only
        /// field not taken from the arguments.
        /// </summary>
        public static Parameters BuildFrom(string layer, string targetId, string node, string property, string channel, string keyId)
        {
            return new Parameters
            {
                Layer = layer,
                TargetId = targetId,
                Node = node,
                Property = property,
                Channel = channel,
                FPS = 30f,
                KeyId = keyId
            };
        }
    }

    /// <summary>
    /// activeClip may be null here; the null case becomes an InvalidOperationException, raised only
    /// after the arguments have passed validation.
    /// </summary>
    public static EvaluatedCurveDto Handle(ClipIndexer? activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.KeyId);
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

        // The key is looked up before anything changes, so an unknown id throws with the curve
        // untouched.
        if (!activeClip.TryGetIndexedCurveKey(curveIndex.IndexedCurve, parameters.KeyId, out var keyIndex))
        {
            throw new ArgumentException($"Cannot find key for index '{parameters.KeyId}'");
        }

        var simpleFloatCurve = (SimpleFloatCurve)curveIndex.IndexedCurve;
        // The key is removed from the curve before its index entry, using the object and id found
        // above, so the parent curve evaluated below no longer contains it.
        simpleFloatCurve.Keys.Remove(keyIndex.IndexedKey);

        activeClip.RemoveCurveKeyIndex(curveIndex.IndexedCurve, keyIndex.Id);

        // For "rotation" (ordinal, case-sensitive) the parent curve is cast to SimpleVector3Curve
        // and evaluated as quaternions.
        if (parameters.Property.Equals("rotation"))
        {
            return EvaluatedCurveDto.BuildQuaternionFrom((Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleVector3Curve)curveIndex.IndexedParentCurve, parameters.FPS);
        }

        return EvaluatedCurveDto.BuildFrom(curveIndex.IndexedParentCurve, parameters.FPS);
    }
}
