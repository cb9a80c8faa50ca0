/*
 * Inserts one new key into a float channel curve of the active clip and returns the re-evaluated
 * parent curve. The key id must be unused on that curve and must have been reserved through
 * GetNextCurveKeyId. The key is placed so the key list stays ordered by time, and the reservation
 * is then consumed so the id points at the new key.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;

public class InsertCurveKey
{
    public class Parameters
    {
        public required string Layer { get; set; }
        public required string TargetId { get; set; }
        public required string Node { get; set; }
        public required string Property { get; set; }
        public required string Channel { get; set; }
        public required float FPS { get; set; }
        public required AnimationKeyDto Key { get; set; }

        /// <summary>
        /// Builds a request for a key without tangent controls, which the handler turns into zero
        /// tangents; FPS is fixed at 30.
        /// </summary>
        public static Parameters BuildFrom(string layer, string targetId, string node, string property, string channel, string keyId, long time, float value)
        {
            return new Parameters
            {
                Layer = layer,
                TargetId = targetId,
                Node = node,
                Property = property,
                Channel = channel,
                FPS = 30f,
                Key = new AnimationKeyDto(keyId)
                {
                    Time = time,
                    Value = value,
                }
            };
        }
    }

    public static EvaluatedCurveDto Handle(ClipIndexer activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        ArgumentNullException.ThrowIfNull(parameters.Key);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Key.Id);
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

        // The in-use check comes before the reservation check, so an id already bound to a key
        // reports that it is in use rather than that it is unreserved.
        if (activeClip.TryGetIndexedCurveKey(
            curveIndex.IndexedCurve,
            parameters.Key.Id,
            out var _))
        {
            throw new ArgumentException($"Provided key index '{parameters.Key.Id}' is already in use.");
        }

        if (!activeClip.IsCurveKeyIdReserved(
            curveIndex.IndexedCurve,
            parameters.Key.Id))
        {
            throw new ArgumentException($"Provided key index '{parameters.Key.Id}' is not generated from {nameof(GetNextCurveKeyId)}.");
        }

        // Linear scan for the insertion point: the first key later than the new time, or the end.
        // Keys at 0, 10, 20 and a time of 15 give index 2; a time of 30 gives index 3, an append.
        // An equal time throws before anything is inserted.
        var index = 0;
        var simpleFloatCurve = (SimpleFloatCurve) curveIndex.IndexedCurve;
        var time = TimeStruct.FromTicks(parameters.Key.Time);
        while (index < simpleFloatCurve.KeyCount)
        {
            var keyTime = simpleFloatCurve.GetKeyTimeAt(index);

            if (keyTime.Equals(time))
            {
                throw new InvalidOperationException("Key with given time already exists");
            }

            if (keyTime > time)
            {
                break;
            }

            index++;
        }

        // When Controls is missing, both tangent arguments are 0; when it is present, Left and
        // Right must each hold at least two numbers.
        var floatKey = new FloatKey
        {
            Time = time,
            Value = parameters.Key.Value,
            TangentIn = new Tangent(parameters.Key.Controls?.Left[0] ?? 0f, parameters.Key.Controls?.Left[1] ?? 0f),
            TangentOut = new Tangent(parameters.Key.Controls?.Right[0] ?? 0f, parameters.Key.Controls?.Right[1] ?? 0f),
        };

        simpleFloatCurve.Keys.Insert(index, floatKey);

        // The reserved id is bound to the key object only after the key is in the curve.
        activeClip.ConsumeReservedKey(curveIndex.IndexedCurve, floatKey, parameters.Key.Id);

        // Same evaluation choice as the other curve edits: "rotation" goes through the quaternion
        // builder over the vector3 parent curve.
        if (parameters.Property.Equals("rotation"))
        {
            return EvaluatedCurveDto.BuildQuaternionFrom((Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleVector3Curve)curveIndex.IndexedParentCurve, parameters.FPS);
        }

        return EvaluatedCurveDto.BuildFrom(curveIndex.IndexedParentCurve, parameters.FPS);
    }
}
