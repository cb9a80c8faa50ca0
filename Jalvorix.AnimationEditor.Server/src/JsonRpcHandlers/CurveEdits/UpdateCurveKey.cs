/*
 * Edits one keyframe of a single float channel in the active clip and returns the re-evaluated
 * parent curve. After validation, the curve is resolved through the clip indexer by layer, target,
 * node, property and channel, and the key is resolved by its id. If the requested time differs,
 * the key is moved within the key list so the list stays ordered by time. Its value, and its
 * tangents when given, are then overwritten.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.AnimX;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits;

public class UpdateCurveKey
{
    public class Parameters
    {
        public string Layer { get; set; }
        public string TargetId { get; set; }
        public string Node { get; set; }
        public string Property { get; set; }
        public string Channel { get; set; }
        public float FPS { get; set; }

        public AnimationKeyDto Key { get; set; }

        /// <summary>
        /// Both factories fix FPS at 30. This one builds a key without Controls, so the existing
        /// tangents are left untouched.
        /// </summary>
        public static Parameters BuildFrom(string layer, string targetId, string node, string property, string channel,
            string keyId, long time, float value)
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
                    Value = value
                }
            };
        }
        
        public static Parameters BuildFrom(string layer, string targetId, string node, string property, string channel, AnimationKeyDto key)
        {
            return new Parameters
            {
                Layer = layer,
                TargetId = targetId,
                Node = node,
                Property = property,
                Channel = channel,
                FPS = 30f,
                Key = key
            };
        }
    }

    public static EvaluatedCurveDto Handle(ClipIndexer? activeClip, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.TargetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Node);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Property);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Channel);
        ArgumentNullException.ThrowIfNull(parameters.Key);
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.Key.Id);
        // FPS must be positive because it is passed on to the curve evaluation at the end.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(parameters.FPS, 0);

        if (activeClip is null)
        {
            throw new InvalidOperationException(
                "No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
        }
        
        if (!activeClip.TryGetCurve(parameters.Layer, parameters.TargetId, parameters.Node, parameters.Property, parameters.Channel, out var animationCurveIndex) || animationCurveIndex is null)
        {
            throw new ArgumentException(
                $"Cannot find curve for index '{parameters.Layer}/{parameters.TargetId}/{parameters.Node}/{parameters.Property}/{parameters.Channel}' in {activeClip.ClipId}");
        }

        // Key ids come from the indexer, the same ids GenerateCurveDto writes into its DTO
        // dictionary.
        if (!activeClip.TryGetIndexedCurveKey(animationCurveIndex.IndexedCurve, parameters.Key.Id, out var animationCurveKeyIndex))
        {
            throw new ArgumentException($"Cannot find key for index '{parameters.Key.Id}'");
        }

        if (parameters.Key.Time != animationCurveKeyIndex.IndexedKey.Time.Ticks)
        {
            // We need to re-insert the key at the correct time if the time has changed
            var keyCurve = (MotionEngine.SimpleAnimXCurves.SimpleFloatCurve)animationCurveIndex.IndexedCurve;
            // Removing the key first keeps it out of the scan below, so it cannot collide with its
            // own old time.
            var sourceKeyIndex = keyCurve.Keys.IndexOf(animationCurveKeyIndex.IndexedKey);
            keyCurve.Keys.RemoveAt(sourceKeyIndex);

            var i = 0;
            var targetTime = MotionEngine.Time.TimeStruct.FromTicks(parameters.Key.Time);
            // Scans for the first key later than the target, relying on the keys being ascending
            // by time. Example: keys at 0, 10, 20 with the key at 0 moving to 15 leave 10, 20
            // after removal; index 1 holds 20, which is greater, so the key is inserted at 1. If
            // no later key exists, i ends at KeyCount and the key is appended.
            for (; i < keyCurve.KeyCount; i++)
            {
                var keyAt = keyCurve.GetKeyTimeAt(i);
                if (keyAt.Equals(targetTime))
                {
                    // Insert the key back to its original position, then throw an exception
                    keyCurve.Keys.Insert(sourceKeyIndex, animationCurveKeyIndex.IndexedKey);
                    
                    // The throw comes before the value and tangents are written, so a rejected
                    // move leaves the key unchanged.
                    throw new InvalidOperationException("Key with given time already exists");
                }
                
                if (keyAt > targetTime)
                {
                    break;
                }
            }
            
            // This overrides the IndexedKey's time.
            animationCurveKeyIndex.IndexedKey.Time = targetTime;
            
            // Insert at the new position
            keyCurve.Keys.Insert(i, animationCurveKeyIndex.IndexedKey);
        }
        
        animationCurveKeyIndex.IndexedKey.Value = parameters.Key.Value;
        // Left and Right must each hold at least two numbers, read as X then Y.
        if (parameters.Key.Controls is not null)
        {
            animationCurveKeyIndex.IndexedKey.TangentIn = new Tangent(parameters.Key.Controls.Left[0], parameters.Key.Controls.Left[1]);
            animationCurveKeyIndex.IndexedKey.TangentOut = new Tangent(parameters.Key.Controls.Right[0], parameters.Key.Controls.Right[1]);
        }

        // The comparison is case-sensitive, and the quaternion path requires the parent curve to
        // be a SimpleVector3Curve.
        if (parameters.Property.Equals("rotation"))
        {
            return EvaluatedCurveDto.BuildQuaternionFrom((MotionEngine.SimpleAnimXCurves.SimpleVector3Curve)animationCurveIndex.IndexedParentCurve, parameters.FPS);
        }
        else
        {
            return EvaluatedCurveDto.BuildFrom(animationCurveIndex.IndexedParentCurve, parameters.FPS);
        }
    }
}
