using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Lacs.Constraints;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Time;
using Microsoft.Extensions.ObjectPool;
using Jalvorix.MotionEngine.Nodes;
using System.Numerics;

namespace Jalvorix.MotionEngine.MotionEngine;

public partial class AnimationPlayer(DefaultObjectPool<AnimatableTargetPropertyBuffer> bufferPool, DefaultObjectPool<ConstraintBuffer> constraintPool) : IAnimationClipPlayer
{
    private readonly DefaultObjectPool<AnimatableTargetPropertyBuffer> _bufferPool = bufferPool;
    private readonly DefaultObjectPool<ConstraintBuffer> _constraintPool = constraintPool;

    public AnimationPlayer() : this(
        new DefaultObjectPool<AnimatableTargetPropertyBuffer>(new AnimatableTargetPropertyBufferPoolPolicy()), 
        new DefaultObjectPool<ConstraintBuffer>(new ConstraintBufferPoolPolicy()))
    {
    }

    #region API

    /// <summary>
    /// Evaluates every layer of the clip into per-target buffers first and writes to the targets
    /// only at the end, so blending between layers sees no partial results.
    /// </summary>
    public void PlaybackAtTime(AnimationClip clip, IAnimatableTargetMap animationTargetMap, TimeStruct time)
    {
        // Guard arguments.
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(animationTargetMap);

        // Setup path for nesting records.
        var path = new AnimatablePath();

        // We want to consume values per animation targets.
        var targetsToConsume = new Dictionary<IAnimatableTarget, AnimatableTargetPropertyBuffer>();

        // Play clip onto target records (doesn't apply clip instantly in order to later consume procedures populated in the buffer.
        PlayClipIntoBuffer(clip, time, path, animationTargetMap, targetsToConsume);

        // Setup our internal node hierarchy
        PlayRelationships(targetsToConsume);
        
        // When done transferring the record buffer into our target, lastly populate it.
        foreach (var target in targetsToConsume)
        {
            // Each buffer is returned to the pool right after it is applied, so it must not be
            // used again after this loop.
            target.Value.ApplyPropertiesTo(target.Key);
            
            // Release buffer.
            _bufferPool.Return(target.Value);
        }
    }
    
    #endregion
    #region Main

    /// <summary>
    /// Returns false, and changes nothing, when the layer is disabled, out of range, or a
    /// non-override layer whose weight is zero. Otherwise the layer's segment is pushed onto the
    /// path for the duration of the call and popped before it returns.
    /// </summary>
    private bool PlayLayerAtTime(AnimationLayer layer, IAnimatableTargetMap animationTargetMap, AnimatablePath workingPath, TimeStruct time, Dictionary<IAnimatableTarget, AnimatableTargetPropertyBuffer> targetBuffers, ConstraintBuffer constraintBuffer)
    {
        // Make sure the layer is in the correct state to be considered.
        if (!layer.Enabled) { return false; }
        // These early returns happen before the segment push, so the pop at the end stays
        // balanced.
        if (layer.IsOutOfRange(time)) { return false; }
        
        // Get the blend method.
        var blend = layer.BlendMode;
        
        // If override blend mode, use full weight.
        var blendValue = blend == BlendMethod.BlendMode.Override ? 1f : layer.GetBlendValueAtTime(time);
        
        // If layer has no influence, skip it.
        if (blend != BlendMethod.BlendMode.Override && blendValue == 0f) { return false; }
        
        // If blend is additive, and the blend value is 1, or more, we fall back to normal override blend.
        if (blend == BlendMethod.BlendMode.Additive && blendValue >= 1f) { blendValue = 1f; blend = BlendMethod.BlendMode.Override; }
        
        // Nested clips and action curves are looked up under this layer's name. Constraints also
        // record a copy of the path at this point.
        workingPath.Segments.Add(new LayerSegment(layer.Name));
        // Everything below is sampled at the layer's own action time rather than at the clip time.
        var layeredTime = layer.GetActionTime(time);
        
        // If not replace mode, clip buffer at blend weight.
        if (blend != BlendMethod.BlendMode.Replace) { constraintBuffer.ScaleBuffer(1- blendValue); }
        
        // -----------------
        // Animation Clip
        
        // Play clip into populate local animation buffer first.
        if (layer.Clip != null) {
            // The nested clip is evaluated into separate buffers first, so its result can be
            // blended in as one unit with this layer's mode and weight.
            var localBuffer = new Dictionary<IAnimatableTarget, AnimatableTargetPropertyBuffer>();
            // This call recurses, and the nested clip gets its own pooled constraint buffer.
            PlayClipIntoBuffer(layer.Clip!, layeredTime, workingPath, animationTargetMap, localBuffer);
            
            foreach (var target in localBuffer) {
                
                // A target seen for the first time gets a pooled buffer, which the caller is
                // responsible for returning.
                if (!targetBuffers.TryGetValue(target.Key, out var targetBuffer)) {
                    // Grab a buffer from the pool.
                    targetBuffer = _bufferPool.Get();
                    targetBuffers.Add(target.Key, targetBuffer);
                }

                // After consuming, the local buffer is returned to the pool and is not touched
                // again.
                targetBuffer.ConsumeEvaluatedBuffer(target.Value, blend, blendValue);
                
                // Release buffer.
                _bufferPool.Return(target.Value);
            }
        }
        
        // -----------------
        // Animation Action
        
        // Play action directly into buffer targets.
        var action = layer.Action;
        if (action != null) {
            
            // Consume the curve collection in the action.
            if (action.CurveCollection != null) {
                foreach (var (path, curveCollection) in action.CurveCollection)
                {
                    // Empty curve sets and blank keys are skipped, so workingPath.Key is never set
                    // for them.
                    if (curveCollection?.Curves == null || curveCollection.Curves.Count == 0) { continue; }
                    if (string.IsNullOrWhiteSpace(path.Key)) { continue; }
                    
                    workingPath.Key = path.Key;
                    // The return value is ignored.
                    workingPath.GetHashCode();
                    
                    // Targets that the map cannot resolve are skipped silently.
                    if (animationTargetMap.TryGetTarget(workingPath, out var target) && target != null)
                    {
                        if (!targetBuffers.TryGetValue(target, out var targetBuffer))
                        {
                            // Grab a buffer from the pool.
                            targetBuffer = _bufferPool.Get();
                            targetBuffers.Add(target, targetBuffer);
                        }
                        
                        targetBuffer.ConsumeCurveCollectionAtTime(curveCollection.Curves, layeredTime, blend, blendValue);
                    }
                    
                    // The key is reset after each entry so the path keeps only layer segments when
                    // the loop ends.
                    workingPath.Key = null;
                }
            }

            // Consume constraints in the action.
            if (action.Constraints != null) {
                foreach (var animationConstraint in action.Constraints) {
                    // ToArray takes a snapshot, because the shared segment list changes when later
                    // layers push and pop.
                    constraintBuffer.Add(blendValue, layeredTime, animationConstraint, workingPath.Segments.ToArray());
                }
            }
        }
        
        // -----------------
        
        // The animation is done playing at this point.
        
        workingPath.Segments.RemoveAt(workingPath.Segments.Count - 1);
        return true;
    }

    /// <summary>
    /// Layers are played in list order, so each layer can scale down the constraints added by
    /// layers before it. Always returns true unless the clip or its layers are null.
    /// </summary>
    private bool PlayClipIntoBuffer(AnimationClip clip, TimeStruct time, AnimatablePath workingPath, IAnimatableTargetMap targetMap, Dictionary<IAnimatableTarget, AnimatableTargetPropertyBuffer> targetBuffers)
    {
        if (clip == null || clip.Layers == null) { return false; }
        
        // Fetch the constraint buffer
        var constraintBuffer = _constraintPool.Get();
        
        // Play the layers bottom up
        foreach (var layer in clip.Layers)
        {
            PlayLayerAtTime(layer, targetMap, workingPath, time, targetBuffers, constraintBuffer);
        }
        
        // Apply the constrains to the different targets.
        ApplyConstraints(constraintBuffer, targetMap, targetBuffers);
        
        // Release the constraint buffer.
        _constraintPool.Return(constraintBuffer);
        
        return true;
    }

    private static void PlayRelationships(Dictionary<IAnimatableTarget, AnimatableTargetPropertyBuffer> targetbuffers)
    {
    }

    #endregion
}
