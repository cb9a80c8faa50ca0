/*
 * Gives the keys of one animation clip's float curves string ids, and resolves a layer, node,
 * property and channel name to the float curve that animates them. Key ids live in two stores:
 * _curveMap holds ids for keys already on a curve, and _reservedKeys holds ids handed out before
 * the matching key exists. A caller reserves an id with GetNextReservedCurveKeyId and later binds
 * it to the new key with ConsumeReservedKey; IndexKeys must have run for that curve first.
 * TryGetCurve uses the parent ItemIndexer to find nodes and the world view to find the clip's
 * targets.
 */
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.AnimationEditor.Server;

public sealed class ClipIndexer
{
    private readonly AnimationClip _clip;
    private readonly ItemIndexer _parentIndexer;
    private readonly IWorldView _worldView;

    /// <summary>
    /// For each float curve, maps key id to key index; a curve appears here only after IndexKeys.
    /// </summary>
    private readonly Dictionary<SimpleFloatCurve, Dictionary<string, AnimationCurveKeyIndex>> _curveMap;
    /// <summary>
    /// Ids reserved per curve that are not yet bound to a key.
    /// </summary>
    private readonly Dictionary<ICurve, List<string>> _reservedKeys;

    public ClipIndexer(string clipId, AnimationClip clip, ItemIndexer parentIndexer, IWorldView worldView)
    {
        _clip = clip;
        _parentIndexer = parentIndexer;
        _worldView = worldView;

        _curveMap = new Dictionary<SimpleFloatCurve, Dictionary<string, AnimationCurveKeyIndex>>();
        _reservedKeys = new Dictionary<ICurve, List<string>>();
        ClipId = clipId;
    }

    public string ClipId { get; set; }

    public AnimationClip Clip => _clip;

    #region Key management

    /// <summary>
    /// Moves a reserved id into the curve's key map. Throws KeyNotFoundException if no id was ever
    /// reserved for the curve or IndexKeys has not run for it, and InvalidCastException if the
    /// curve is not a SimpleFloatCurve. An id missing from the reserved list is still added.
    /// </summary>
    public void ConsumeReservedKey(ICurve curve, FloatKey floatKey, string id)
    {
        _reservedKeys[curve].Remove(id);
        _curveMap[(SimpleFloatCurve)curve].Add(id, new AnimationCurveKeyIndex(id, floatKey));
    }

    public AnimationCurveKeyIndex GetIndexFor(SimpleFloatCurve curve, FloatKey key)
    {
        // Linear search that compares keys with Equals. If no indexed key matches it throws
        // InvalidOperationException, and if several keys are equal the first in enumeration order
        // wins.
        return _curveMap[curve].First(x => x.Value.IndexedKey.Equals(key)).Value;
    }

    public string GetNextReservedCurveKeyId(ICurve indexedCurve)
    {
        // Reserved ids are new GUIDs, in the same format as the ids that IndexKeys assigns.
        var id = Guid.NewGuid().ToString();
        if (!_reservedKeys.TryGetValue(indexedCurve, out var reserved))
        {
            reserved = new List<string>();
            _reservedKeys.Add(indexedCurve, reserved);
        }

        reserved.Add(id);

        return id;
    }

    /// <summary>
    /// Gives every current key of the curve a new GUID id. Calling it twice for the same curve
    /// throws, because Add rejects the duplicate curve.
    /// </summary>
    public void IndexKeys(SimpleFloatCurve curve)
    {
        var keyDictionary = new Dictionary<string, AnimationCurveKeyIndex>();
        _curveMap.Add(curve, keyDictionary);

        foreach (var floatKey in curve.Keys)
        {
            var key = Guid.NewGuid().ToString();
            keyDictionary.Add(key, new AnimationCurveKeyIndex(key, floatKey));
        }
    }

    public bool IsCurveKeyIdReserved(ICurve curve, string id)
    {
        // Returns false for a curve with no reservations instead of throwing.
        return _reservedKeys.TryGetValue(curve, out var reserved) && reserved != null && reserved.Contains(id);
    }

    public void RemoveCurveKeyIndex(ICurve curve, string id)
    {
        // Throws if the curve was never indexed; an unknown id is ignored.
        _curveMap[(SimpleFloatCurve)curve].Remove(id);
    }

    public void RemoveCurveKeyIndicesFor(SimpleFloatCurve curve)
    {
        // Drops the curve's whole key map; any ids reserved for the curve stay in _reservedKeys.
        _curveMap.Remove(curve);
    }

    #endregion

    #region Curve management

    /// <summary> For now only animations that are on a transform are returned. </summary>
    public bool TryGetCurve(string layerName, string targetId, string nodeName, string propertyName,
        string channelName, out AnimationCurveIndex curveIndex)
    {
        curveIndex = null;

        // Each lookup fails fast with false: first the layer by name, then the node by its indexer
        // id.
        if (_clip.Layers.Find(l => l.Name == layerName) is not { } layer) return false;
        if (!_parentIndexer.TryGetIndexedNode(targetId, out var nodeIndex)) return false;

        // find animation path for a track
        if (_worldView.GetItems<ClipTarget>()
                .Where(t => t.Clip == _clip && t.Target == nodeIndex.IndexedContainer &&
                            t.Path.Segments[0].Name == layerName)
                .FirstOrDefault() is not { } clipTarget) return false;

        // The curve collection is keyed by a reference key built from the path key of the matched
        // ClipTarget, which is the target whose first path segment is named after the layer.
        if (layer.Action is not { CurveCollection: not null }) return false;
        if (!layer.Action.CurveCollection.TryGetValue(new(clipTarget.Path.Key), out var curveCollection) ||
            curveCollection?.Curves is null) return false;

        // Tracks are scanned in collection order, and the first one that matches node, property
        // and channel wins; a mismatch at any step moves on to the next track.
        foreach (var (track, curve) in curveCollection.Curves)
        {
            if (track is not NodeAnimationPath nodeAnimationPath) continue;

            // A node name equal to the root's name selects tracks with no segments, which animate
            // the root itself. Any other name must equal the last segment of the track's path, so
            // tracks with no segments are skipped for it.
            if (nodeIndex.IndexedContainer.Root.Name == nodeName)
            {
                if (nodeAnimationPath.Segments.Count != 0) continue;
            }
            else if (nodeIndex.IndexedContainer.Root.Name != nodeName && nodeAnimationPath.Segments.Count > 0)
            {
                var segments = nodeAnimationPath.Segments;
                var lastSegment = segments[segments.Count - 1];
                if (lastSegment.Name != nodeName) continue;
            }
            else continue;

            // Each property name needs a matching segment type: position needs
            // LocalPositionSegment, rotation an Euler LocalRotationSegment, and quaternion a
            // non-Euler one. Any other name matches nothing, so the method ends with false.
            if (propertyName == "position")
            {
                if (nodeAnimationPath.PropertySegment is LocalPositionSegment)
                {
                    // vector3 curve
                    var positionCurve = (SimpleVector3Curve)curve;
                    // Example: channel "y" with a non-null YCurve returns that curve, and its
                    // Replace lambda sets positionCurve.YCurve by casting the new curve to
                    // SimpleFloatCurve. A null channel or an unknown channel name continues with
                    // the next track.
                    if (channelName.Equals("x") && positionCurve.XCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, positionCurve, c => positionCurve.XCurve = (SimpleFloatCurve)c,
                            positionCurve.XCurve);
                    else if (channelName.Equals("y") && positionCurve.YCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, positionCurve, c => positionCurve.YCurve = (SimpleFloatCurve)c,
                            positionCurve.YCurve);
                    else if (channelName.Equals("z") && positionCurve.ZCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, positionCurve, c => positionCurve.ZCurve = (SimpleFloatCurve)c, positionCurve.ZCurve);
                    else continue;

                    return true;
                }
            }
            else if (propertyName == "rotation")
            {
                if (nodeAnimationPath.PropertySegment is LocalRotationSegment { IsEuler: true })
                {
                    // euler curve
                    var eulerCurve = (SimpleVector3Curve)curve;
                    // Channel selection works as it does for position, but over the Euler vector
                    // curve.
                    if (channelName.Equals("x") && eulerCurve.XCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, eulerCurve, c => eulerCurve.XCurve = (SimpleFloatCurve)c, eulerCurve.XCurve);
                    else if (channelName.Equals("y") && eulerCurve.YCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, eulerCurve, c => eulerCurve.YCurve = (SimpleFloatCurve)c, eulerCurve.YCurve);
                    else if (channelName.Equals("z") && eulerCurve.ZCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, eulerCurve, c => eulerCurve.ZCurve = (SimpleFloatCurve)c, eulerCurve.ZCurve);
                    else continue;

                    return true;
                }
            }
            else if (propertyName == "quaternion")
            {
                if (nodeAnimationPath.PropertySegment is LocalRotationSegment { IsEuler: false })
                {
                    // quaternion
                    var quaternionCurve = (SimpleQuaternionCurve)curve;
                    // Quaternions add a w channel; x, y and z are handled as in the vector cases.
                    if (channelName.Equals("x") && quaternionCurve.XCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, quaternionCurve, c => quaternionCurve.XCurve = (SimpleFloatCurve)c,
                            quaternionCurve.XCurve);
                    else if (channelName.Equals("y") && quaternionCurve.YCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, quaternionCurve, c => quaternionCurve.YCurve = (SimpleFloatCurve)c,
                            quaternionCurve.YCurve);
                    else if (channelName.Equals("z") && quaternionCurve.ZCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, quaternionCurve, c => quaternionCurve.ZCurve = (SimpleFloatCurve)c,
                            quaternionCurve.ZCurve);
                    else if (channelName.Equals("w") && quaternionCurve.WCurve is not null)
                        curveIndex = new AnimationCurveIndex(layer, new AnimatableReferenceKey(clipTarget.Path.Key),
                            track, quaternionCurve, c => quaternionCurve.WCurve = (SimpleFloatCurve)c,
                            quaternionCurve.WCurve);
                    else continue;

                    return true;
                }
            }
        }

        // Reached when no track matched every criterion.
        return false;
    }

    public bool TryGetIndexedCurveKey(ICurve curve, string keyId, out AnimationCurveKeyIndex keyIndex)
    {
        keyIndex = null;

        // The cast throws InvalidCastException for a curve that is not a SimpleFloatCurve; a curve
        // that was never indexed returns false.
        if (!_curveMap.TryGetValue((SimpleFloatCurve)curve, out var keyDictionary) || keyDictionary is null)
            return false;

        return keyDictionary.TryGetValue(keyId, out keyIndex);
    }

    #endregion
}
