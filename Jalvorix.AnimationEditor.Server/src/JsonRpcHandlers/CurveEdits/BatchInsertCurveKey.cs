/*
 * Adds a batch of keys to one float channel of the active clip and returns the re-evaluated parent
 * curve at the requested frame rate. The handler validates the request and resolves the curve by
 * its five-part path. It then checks every key id against the reservations made by
 * GetNextCurveKeyId, and every time against both the existing keys and the rest of the batch. Keys
 * are inserted only after all of these checks pass, so a batch they reject leaves the curve
 * unchanged. The clip holds the reservation state used by both handlers, and each inserted key
 * consumes its reservation there.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;

/// <summary>
/// Inserts several keys into one curve, each with an id reserved through GetNextCurveKeyId, and
/// returns the re-evaluated curve.
/// </summary>
public static class BatchInsertCurveKey
{
    public class Parameters
    {
        public required string Layer { get; set; }
        public required string TargetId { get; set; }
        public required string Node { get; set; }
        public required string Property { get; set; }
        public required string Channel { get; set; }
        public required float FPS { get; set; }
        public required AnimationKeyDto[] Keys { get; set; }
    }

    /// <summary>
    /// Request fields are validated before the active clip is checked, so a malformed request is
    /// rejected with an argument exception even when no clip is set.
    /// </summary>
    public static EvaluatedCurveDto Handle(ClipIndexer activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        // An empty Keys array passes every check; nothing is inserted and the curve is simply
        // re-evaluated and returned.
        ArgumentNullException.ThrowIfNull(parameters.Keys);
        foreach (var key in parameters.Keys)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key.Id);
        }
        // FPS must be strictly positive; here it is used only to evaluate the returned curve.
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
            out var indexCurve) || indexCurve == null)
        {
            throw new ArgumentException($"Cannot find curve for index '{parameters.Layer}/{parameters.TargetId}/{parameters.Node}/{parameters.Property}/{parameters.Channel}' in {activeClip.ClipId}");
        }

        // Checks every id before the curve changes: no repeats within the batch, none already
        // indexed, and each one reserved.
        var keysSet = new HashSet<string>();
        foreach (var key in parameters.Keys)
        {
            if (keysSet.Contains(key.Id))
            {
                throw new ArgumentException($"Duplicated key id '{key.Id}'");
            }
            if (activeClip.TryGetIndexedCurveKey(
                indexCurve.IndexedCurve,
                key.Id,
                out var _))
            {
                throw new ArgumentException($"Provided key index '{key.Id}' is already in use.");
            }
            if (!activeClip.IsCurveKeyIdReserved(
                indexCurve.IndexedCurve,
                key.Id))
            {
                throw new ArgumentException($"Provided key index '{key.Id}' is not generated from {nameof(GetNextCurveKeyId)}.");
            }
            keysSet.Add(key.Id);
        }

        // Keys are inserted in the given order, each placed before the first later key so the list
        // stays sorted by time.
        var simpleFloatCurve = (SimpleFloatCurve)indexCurve.IndexedCurve;
        // The list starts with the times of the existing keys and grows with each batch time. A
        // key is therefore refused whether its tick matches an existing key or an earlier key in
        // the same batch.
        var usedTimes = new List<TimeStruct>();
        for (var k = 0; k < simpleFloatCurve.KeyCount; k++)
        {
            usedTimes.Add(simpleFloatCurve.GetKeyTimeAt(k));
        }
        foreach (var key in parameters.Keys)
        {
            // The incoming Time is a tick count, converted to a TimeStruct so it compares the same
            // way as the stored key times.
            var newTime = TimeStruct.FromTicks(key.Time);
            if (usedTimes.Exists(t => t.Equals(newTime)))
            {
                throw new InvalidOperationException("Key with given time already exists");
            }
            usedTimes.Add(newTime);
        }
        for (var i = 0; i < parameters.Keys.Length; i++)
        {
            var key = parameters.Keys[i];
            // Linear scan for the first key strictly later than the new time. For example, with
            // keys at ticks 0, 100 and 200, inserting 150 stops at index 2 because 200 > 150.
            // Inserting 300 runs off the end, so index equals KeyCount and the key is appended.
            var index = 0;
            var time = TimeStruct.FromTicks(key.Time);
            while (index < simpleFloatCurve.KeyCount)
            {
                var keyTime = simpleFloatCurve.GetKeyTimeAt(index);

                // Time clashes are checked for the whole batch before any key is inserted.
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
            // Missing Controls default both tangents to (0, 0).
            var floatKey = new FloatKey
            {
                Time = time,
                Value = key.Value,
                TangentIn = new Tangent(key.Controls?.Left[0] ?? 0f, key.Controls?.Left[1] ?? 0f),
                TangentOut = new Tangent(key.Controls?.Right[0] ?? 0f, key.Controls?.Right[1] ?? 0f),
            };

            simpleFloatCurve.Keys.Insert(index, floatKey);

            // Links the new key to its id and uses up the reservation, so the same id cannot be
            // inserted twice.
            activeClip.ConsumeReservedKey(indexCurve.IndexedCurve, floatKey, key.Id);
        }

        // This is an exact, case-sensitive match. Only "rotation" casts the parent curve to
        // SimpleVector3Curve and evaluates it as quaternions; every other property evaluates the
        // parent curve as it is.
        if (parameters.Property.Equals("rotation"))
        {
            return EvaluatedCurveDto.BuildQuaternionFrom((Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleVector3Curve)indexCurve.IndexedParentCurve, parameters.FPS);
        }

        return EvaluatedCurveDto.BuildFrom(indexCurve.IndexedParentCurve, parameters.FPS);

    }
}
