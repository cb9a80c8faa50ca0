/*
 * Collects weighted, timed constraints from animation layers, each with the layer path it came
 * from, so they can be applied after all layers of a clip are played; the player takes instances
 * from a pool and returns them.
 */
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Lacs.Constraints;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.MotionEngine;

public class ConstraintBuffer
{
    public struct ConstraintStruct {
        public required float BlendValue;
        public required TimeStruct Time;
        public required IAnimationConstraint constraint;
        public required LayerSegment[] layerPath;
    }

    private readonly List<ConstraintStruct> _constraints = [];

    public void Add(float blendValue, TimeStruct time, IAnimationConstraint animationConstraint, LayerSegment[] layerSegments)
    {
        _constraints.Add(new ConstraintStruct{ BlendValue = blendValue, Time = time, constraint = animationConstraint, layerPath = layerSegments});
    }

    public void Add(ConstraintStruct constraint)
    {
        _constraints.Add(constraint);
    }

    public void Clear()
    {
        _constraints.Clear();
    }

    /// <summary>
    /// Returns the live list, not a copy, so changes made by the caller alter the buffer.
    /// </summary>
    public List<ConstraintStruct> GetConstraints()
    {
        return _constraints;
    }

    /// <summary>
    /// Fades out earlier constraints before a new layer blends in: with t = 0.75 a weight of 0.8
    /// becomes 0.6, and a t of zero or less drops every entry. Each element is copied, changed and
    /// written back because the list holds structs.
    /// </summary>
    public void ScaleBuffer(float t)
    {
        if (_constraints.Count == 0) { return; }
        if (t > 0) {
            for (var i = 0; i < _constraints.Count; i++)
            {
                var temp = _constraints[i];
                temp.BlendValue *= t;
                _constraints[i] = temp;
            }
        }else {
            _constraints.Clear();
        }
    }
}
