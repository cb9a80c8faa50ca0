/*
 * Applies a batch of edits (time, value and tangents) to existing keys of one float channel curve
 * in the active clip and returns the re-evaluated parent curve. Ids are resolved first. Then a dry
 * run over the curve's key ticks refuses any move onto an occupied time, and only after that are
 * keys changed. A key whose time changes is lifted out of the key list and reinserted at the
 * position that keeps the list ordered by time.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;

public static class BatchUpdateCurveKey
{
    /// <summary>
    /// Each entry in Keys carries the id of an existing key, its new time in ticks, its value and
    /// optional tangent controls.
    /// </summary>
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

    public static EvaluatedCurveDto Handle(ClipIndexer activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        ArgumentNullException.ThrowIfNull(parameters.Keys);
        foreach (var key in parameters.Keys)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key.Id);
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

        // Resolving every id up front means an unknown id throws before any key is modified.
        var keyIndices = new AnimationCurveKeyIndex[parameters.Keys.Length];
        for (var i = 0; i < parameters.Keys.Length; i++)
        {
            var keyId = parameters.Keys[i].Id;
            if (!activeClip.TryGetIndexedCurveKey(curveIndex.IndexedCurve, keyId, out var keyIndex))
            {
                throw new ArgumentException($"Cannot find key for index '{keyId}'");
            }
            keyIndices[i] = keyIndex;
        }

        var simpleFloatCurve = (Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleFloatCurve)curveIndex.IndexedCurve;
        // Time clashes are checked for the whole batch, key by key in the given order, before any
        // key changes, so a failed call leaves the curve as it was.
        var usedTicks = simpleFloatCurve.Keys.Select(k => k.Time.Ticks).ToList();
        var movedTicks = new Dictionary<string, long>();
        // Moves are simulated in request order, so order decides success. With keys at 10 and 20,
        // moving A from 10 to 20 and then B from 20 to 30 fails because 20 is still held, while B
        // first and then A passes. movedTicks lets an id listed twice be checked against the time
        // the earlier entry gave it.
        for (var i = 0; i < parameters.Keys.Length; i++)
        {
            var keyDto = parameters.Keys[i];
            var currentTicks = movedTicks.TryGetValue(keyDto.Id, out var moved) ? moved : keyIndices[i].IndexedKey.Time.Ticks;
            if (keyDto.Time == currentTicks)
            {
                continue;
            }
            // The key's own time is freed before the clash test, so a key can move into a slot
            // vacated earlier in the batch.
            usedTicks.Remove(currentTicks);
            if (usedTicks.Contains(keyDto.Time))
            {
                throw new InvalidOperationException("Key with given time already exists");
            }
            usedTicks.Add(keyDto.Time);
            movedTicks[keyDto.Id] = keyDto.Time;
        }
        for (var i = 0; i < parameters.Keys.Length; i++)
        {
            var keyDto = parameters.Keys[i];
            var keyIndex = keyIndices[i];

            // Only moved keys are repositioned; the value and tangents below are written for every
            // entry, moved or not.
            if (keyDto.Time != keyIndex.IndexedKey.Time.Ticks)
            {
                // first we need to remove the key
                var currentKeyIndex = simpleFloatCurve.Keys.IndexOf(keyIndex.IndexedKey);
                simpleFloatCurve.Keys.RemoveAt(currentKeyIndex);

                // then find the new place
                var index = 0;
                var newTime = TimeStruct.FromTicks(keyDto.Time);
                // Linear scan for the first key later than newTime; the key goes just before it,
                // or at the end if none is later. For example, keys at 0, 10, 20 and a new time of
                // 15 give index 2.
                while (index < simpleFloatCurve.KeyCount)
                {
                    var keyTime = simpleFloatCurve.GetKeyTimeAt(index);

                    // Clashes are refused above, before any key changes; this check puts the key
                    // back where it was before throwing.
                    if (keyTime.Equals(newTime))
                    {
                        // key is already there, add it back and throw exception
                        simpleFloatCurve.Keys.Insert(currentKeyIndex, keyIndex.IndexedKey);
                        throw new InvalidOperationException("Key with given time already exists");
                    }

                    if (keyTime > newTime)
                    {
                        break;
                    }

                    index++;
                }

                keyIndex.IndexedKey.Time = newTime;
                simpleFloatCurve.Keys.Insert(index, keyIndex.IndexedKey);
            }

            keyIndex.IndexedKey.Value = keyDto.Value;

            // Tangents are replaced only when Controls is sent, otherwise the previous tangents
            // stay; Left and Right each need at least two numbers, which become the two Tangent
            // arguments.
            if (keyDto.Controls != null)
            {
                keyIndex.IndexedKey.TangentIn = new Tangent(keyDto.Controls.Left[0], keyDto.Controls.Left[1]);
                keyIndex.IndexedKey.TangentOut = new Tangent(keyDto.Controls.Right[0], keyDto.Controls.Right[1]);
            }
        }

        if (parameters.Property.Equals("rotation"))
        {
            return EvaluatedCurveDto.BuildQuaternionFrom((Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleVector3Curve)curveIndex.IndexedParentCurve, parameters.FPS);
        }

        return EvaluatedCurveDto.BuildFrom(curveIndex.IndexedParentCurve, parameters.FPS);
    }
}
