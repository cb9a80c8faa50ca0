/*
 * Builds a looping copy of an animation layer by stacking layers onto a new clip. One layer plays
 * the source from just before the loop end. An "Offset" layer subtracts the loop's net root
 * travel, and a "Looping" layer fades in the source from just before the loop start over a feather
 * window. Optional layers then move the motion to the origin, align it to an axis, or cancel the
 * drift across the loop. The private proxy types catch sampled local positions when the clip is
 * played without a real scene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.Constraints;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Nodes.Constraints;
using Jalvorix.MotionEngine.OneKeyCurves;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.MotionEngine;

public static class AnimationLayerHelper
{
    /// <summary>
    /// Wraps a constant in a one-key curve, so a fixed blend weight such as -1 can be used where a
    /// curve is expected.
    /// </summary>
    private static ICurve<float> SingleValue(float value)
    {
        var curve = new OneKeyCurve<float> { Key = value };
        return curve;
    }

    public static AnimationClip CreateLoopingClip(AnimationLayer souceLayer, TimeRange loopRange, bool startFromOrigin, bool lockAxis, bool applyClosedLoop, TimeStruct? feather = default)
    {
        var clip = new AnimationClip(souceLayer.Name + "-Looped");
        var srcAction = souceLayer.Action;
        if (srcAction is null)
        {
            throw new Exception($"{souceLayer.Name} have no Action assigned.");
        }
        // With no feather given, loops longer than 10 seconds get 1 second and shorter ones get a
        // tenth of their length. A 4 s loop gives 0.4 s full and 0.2 s half.
        var fullFeather = feather ?? (loopRange.Duration.GetSeconds<double>() > 10 ? TimeStruct.FromSeconds(1f) : loopRange.Duration * 0.1);
        var halfFeather = fullFeather * 0.5;
        // Builds a per-node constant curve of the position travelled between loop start and end,
        // which the offset and closeLoop layers reuse.
        var action = TranslationAction(srcAction, loopRange);
        var stripRange = new TimeRange(TimeStruct.Zero, loopRange.Duration);

        // Sets StartTime to the loop end minus half the feather; for a loop from 2 s to 6 s with a
        // 0.2 s half feather, that is 5.8 s.
        clip.Layers.Add(new AnimationLayer(souceLayer.Name)
        {
            Action = srcAction,
            BlendMode = BlendMethod.BlendMode.Replace,
            Range = stripRange,
            TimeTransform = new TimeOffset()
            {
                StartTime = loopRange.Start + loopRange.Duration - halfFeather,
            },
            HoldLastFrame = true,
        });

        // Under AnimatedPropertyBuffer's AdditiveNoScale rule, a blend t gives a + t·d, so -1
        // yields the buffered value a minus the loop delta d.
        clip.Layers.Add(new AnimationLayer("Offset")
        {
            Action = action,
            Blend = SingleValue(-1),
            BlendMode = BlendMethod.BlendMode.AdditiveNoScale,
            Range = stripRange,
            HoldLastFrame = true,
        });

        // The blend rises from 0 at strip start to 1 at fullFeather, so the "Looping" layer takes
        // over across the feather window.
        var blend = new SimpleFloatCurve();
        blend.AddKey(TimeStruct.Zero, 0, new Tangent(), new Tangent(fullFeather.GetSeconds<float>(), 0));
        blend.AddKey(fullFeather, 1, new Tangent(fullFeather.GetSeconds<float>(), 0), new Tangent());

        // Sets StartTime half a feather before the loop start, for example 1.8 s for a loop
        // starting at 2 s.
        clip.Layers.Add(new AnimationLayer("Looping")
        {
            Action = souceLayer.Action,
            Blend = blend,
            BlendMode = BlendMethod.BlendMode.Additive,
            Range = stripRange,
            HoldLastFrame = true,
            TimeTransform = new TimeOffset
            {
                StartTime = loopRange.Start - halfFeather,
            },
        });

        // Runs before closeLoop is added, so the positions sampled for the origin and axis offsets
        // come from the three layers built so far.
        if (startFromOrigin || lockAxis)
        {
            ApplyPreTransformConstraint(clip, stripRange, startFromOrigin, lockAxis);
        }

        if (applyClosedLoop)
        {
            // The weight ramps from 0 to -1 over the loop, so the delta is removed a little at a
            // time and is fully removed at the loop end.
            var closeLoopBlend = new SimpleFloatCurve();
            closeLoopBlend.AddKey(TimeStruct.Zero, 0, new Tangent(), new Tangent());
            closeLoopBlend.AddKey(loopRange.Duration, -1, new Tangent(), new Tangent());

            clip.Layers.Add(new AnimationLayer("closeLoop")
            {
                Action = action,
                Blend = closeLoopBlend,
                BlendMode = BlendMethod.BlendMode.AdditiveNoScale,
                Range = stripRange,
                HoldLastFrame = true,
            });
        }

        clip.PlayRange = stripRange;
        return clip;
    }

    /// <summary>
    /// Only Vector3 curves on local-position paths are kept. Animatables with null curve sets or no
    /// matching curve get no entry in the result.
    /// </summary>
    private static AnimationAction TranslationAction(AnimationAction srcActionConverter, TimeRange loopRange)
    {
        var resultCollection = new Dictionary<AnimatableReferenceKey, CurveCollection>();

        if (srcActionConverter.CurveCollection is not { } curveCollections)
        {
            throw new Exception(
                $"{nameof(srcActionConverter.CurveCollection)} is null for {srcActionConverter.Name} {nameof(srcActionConverter)}.");
        }

        foreach (var animatableEntry in curveCollections)
        {
            if (animatableEntry.Value.Curves is null)
            {
                continue;
            }

            foreach (var curve in animatableEntry.Value.Curves)
            {
                if (curve.Key is not NodeAnimationPath nodePath || nodePath.PropertySegment is not LocalPositionSegment)
                {
                    continue;
                }

                if (curve.Value is not ICurve<Vector3> curve3)
                {
                    continue;
                }

                if (!resultCollection.TryGetValue(animatableEntry.Key, out var animationCurves))
                {
                    animationCurves = new CurveCollection { Curves = new Dictionary<IAnimationPath, ICurve>() };
                    resultCollection.Add(animatableEntry.Key, animationCurves);
                }

                // The delta is the curve value at the loop end minus its value at the loop start,
                // held as a constant.
                var start = curve3.Evaluate(loopRange.Start);
                var end = curve3.Evaluate(loopRange.End);
                var delta = end - start;
                var oneKeyCurve = new OneKeyCurve<Vector3> { Key = delta };
                animationCurves.Curves?.Add(curve.Key, oneKeyCurve);
            }
        }

        return new AnimationAction { CurveCollection = resultCollection };
    }

    private static void ApplyPreTransformConstraint(AnimationClip clip, TimeRange playRange, bool moveToStart, bool axisAlignMotion)
    {
        if (!moveToStart && !axisAlignMotion)
        {
            return;
        }

        // The proxies gather each node's local position from the two playbacks. Index 0 is read as
        // the start sample and index 1 as the end sample, in call order.
        var proxyMap = new ProxyMap();

        var player = new AnimationPlayer();
        player.PlaybackAtTime(clip, proxyMap, playRange.Start);
        player.PlaybackAtTime(clip, proxyMap, playRange.End);

        var action = new AnimationAction { Constraints = new List<IAnimationConstraint>() };
        foreach (var proxy in proxyMap.Proxies)
        {
            if (proxy.Value.NodePath == null)
            {
                continue;
            }

            var startPosition = proxy.Value.LocalPositions[0];
            var endPosition = proxy.Value.LocalPositions[1];

            var alignmentRotation = Quaternion.Identity;

            // Zeroing Y keeps only ground-plane travel, so height changes do not affect the origin
            // offset or the heading.
            startPosition.Y = 0;
            endPosition.Y = 0;

            if (axisAlignMotion)
            {
                // Motion shorter than 0.15 units keeps the identity rotation, which avoids
                // normalising a near-zero vector into an unstable direction.
                if ((startPosition - endPosition).Length() > 0.15f)
                {
                    var direction = Vector3.Normalize(endPosition - startPosition);
                    // The target is the dominant ground axis with its sign kept. For example, a
                    // direction of (0.6, 0, 0.8) gives the target (0, 0, 1).
                    var target = Math.Abs(direction.X) > Math.Abs(direction.Z) ? new Vector3(Math.Sign(direction.X), 0, 0) : new Vector3(0, 0, Math.Sign(direction.Z));

                    var rotationOffset = NumericsHelper.SignedAngle(direction, target, Vector3.UnitY);
                    alignmentRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, rotationOffset);
                }
            }

            // The negated start position is rotated by the alignment, so the start lands on the
            // origin in the aligned frame.
            var translateOffset = alignmentRotation.MultiplyWithVector(-startPosition);

            // The constraint leaves out whichever offset its flag did not request, setting that
            // offset to null.
            action.Constraints.Add(new PreTransformConstraint
            {
                NodeReference = new NodeReference(new AnimatableReferenceKey(proxy.Key), proxy.Value.NodePath),
                TranslateOffset = moveToStart ? new OneKeyCurve<Vector3>(translateOffset) : null,
                RotateOffset = axisAlignMotion ? new OneKeyCurve<Quaternion>(alignmentRotation) : null,
            });
        }

        clip.Layers.Add(new AnimationLayer("moveToOrigin")
        {
            Action = action,
            BlendMode = BlendMethod.BlendMode.AdditiveNoScale,
            Range = playRange,
            HoldLastFrame = true,
        });
    }

    /// <summary>
    /// Records every local-position Vector3 sample it receives. NodePath keeps the most recent
    /// path.
    /// </summary>
    private class ProxyNode : IAnimatableTarget
    {
        public NodeAnimationPath? NodePath;
        public readonly List<Vector3> LocalPositions = new();
        public void PlayCurveForKeyAtTime(IAnimationPath path, ICurve value, TimeStruct time)
        {
            if (path is NodeAnimationPath nodePath && nodePath.PropertySegment is LocalPositionSegment)
            {
                if (value is ICurve<Vector3> vec)
                {
                    NodePath = nodePath;

                    LocalPositions.Add(vec.Evaluate(time));
                }
            }
        }
    }

    private class ProxyMap : IAnimatableTargetMap
    {
        public readonly Dictionary<string, ProxyNode> Proxies = new();

        public bool TryGetTarget(AnimatableCollection.AnimatablePath path, [MaybeNullWhen(false)] out IAnimatableTarget target)
        {
            if (path.Key == null)
            {
                target = null;
                return false;
            }

            // Creates a proxy for each new key on demand, so every animatable met during playback
            // gets its own recorder.
            if (!Proxies.TryGetValue(path.Key, out var proxy) || proxy == null)
            {
                proxy = new ProxyNode();
                Proxies.Add(path.Key, proxy);
            }

            target = proxy;
            return true;
        }
    }
}
