/*
 * Caches animation models, clips and clip segments under string keys chosen by the caller, so they
 * can be looked up by id, and maps objects back to their index entries. Lookups by key are
 * dictionary hits, while GetKeyFor scans the values. Removing a clip also drops the segments that
 * belong to it.
 */
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server;

public sealed class ItemIndexer
{
    private readonly Dictionary<string, AnimationModelIndex> _containerMap = new();
    private readonly Dictionary<string, AnimationClipIndex> _clipMap = new();
    private readonly Dictionary<string, ClipSegmentIndex> _segmentMap = new();

    /// <summary>
    /// Add throws ArgumentException when the key is already used; the same holds for each of the
    /// three maps.
    /// </summary>
    public void CacheWithKey(AnimationModel node, string key)
    {
        _containerMap.Add(key, new AnimationModelIndex(key, node));
    }

    public void CacheWithKey(AnimationClip clip, string key)
    {
        _clipMap.Add(key, new AnimationClipIndex(key, clip));
    }

    public void CacheWithKey(ClipSegment clipSegment, string key)
    {
        _segmentMap.Add(key, new ClipSegmentIndex(key, clipSegment));
    }

    public AnimationModelIndex GetKeyFor(AnimationModel model)
    {
        // Linear scan that compares with ==; throws InvalidOperationException if the model was
        // never cached.
        return _containerMap.First(c => c.Value.IndexedContainer == model).Value;
    }

    public AnimationClipIndex GetKeyFor(AnimationClip clip)
    {
        return _clipMap.First(c => c.Value.IndexedClip == clip).Value;
    }

    public ClipSegmentIndex GetKeyFor(ClipSegment clipSegment)
    {
        return _segmentMap.First(c => c.Value.ClipSegment == clipSegment).Value;
    }

    public bool TryGetIndexedClip(string clipId, out AnimationClipIndex clipIndex)
    {
        return _clipMap.TryGetValue(clipId, out clipIndex);
    }

    public bool TryGetIndexedNode(string nodeId, out AnimationModelIndex nodeIndex)
    {
        return _containerMap.TryGetValue(nodeId, out nodeIndex);
    }

    public bool TryGetIndexedClipSegment(string clipSegmentId, out ClipSegmentIndex clipSegmentIndex)
    {
        return _segmentMap.TryGetValue(clipSegmentId, out clipSegmentIndex);
    }

    /// <summary>
    ///     Remove all indexes connected to a given animation clip id.
    ///     Returns whether any clip index was removed, together with the id of a remaining
    ///     animation clip, or null if no animation clip is left.
    /// </summary>
    public (bool, Guid?) RemoveIndexedAnimationClip(Guid animationClipId)
    {
        // Segments that point at the clip are dropped first, matched by the clip's Id.
        foreach (var idx in _segmentMap.Where(kv => kv.Value.ClipSegment.Clip.Id == animationClipId)
                     .Select(kv => kv.Key))
            _segmentMap.Remove(idx);

        // Removals are counted, so several keys cached for the same clip are all removed and the
        // result reports true.
        var deleteCount = _clipMap.Where(kv => kv.Value.IndexedClip.Id == animationClipId).Select(kv => kv.Key)
            .Sum(key => _clipMap.Remove(key) ? 1 : 0);

        // The returned id belongs to the first remaining entry in enumeration order, not to any
        // particular clip.
        return (deleteCount > 0, _clipMap.Values.FirstOrDefault()?.IndexedClip.Id);
    }

    public bool RemoveIndexedClipSegment(string key)
    {
        return _segmentMap.Remove(key);
    }
}
