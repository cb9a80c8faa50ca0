/*
 * Pairs a string id with one float key so that keys can be addressed by id.
 */
using Jalvorix.MotionEngine.SimpleAnimXCurves;

namespace Jalvorix.AnimationEditor.Server;

public sealed class AnimationCurveKeyIndex
{
    public AnimationCurveKeyIndex(string id, FloatKey key)
    {
        Id = id;
        IndexedKey = key;
    }

    public string Id { get; set; }

    public FloatKey IndexedKey { get; set; }
}
