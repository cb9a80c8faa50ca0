/*
 * Gathers the keyframe curves of the active clip into a tree of layers, then actors, then named
 * curves. Handle reports progress and collects the clip's targets from the world view. ProcessClip
 * walks every layer against every target. It uses one reused AnimatablePath to pick the curve
 * groups that belong to that target on that layer. Position, Euler rotation and quaternion curves
 * are split into float channels. TryProcessCurve indexes each channel's keys on the clip indexer
 * and stores the generated key DTO under a "node-property-channel" name.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.AnimationEditor.Server.Extensions;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.Common.Progress;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetCurveAnimationData
{
    public static ClipAnimationDto Handle(ClipIndexer? activeClip, ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, IProgress<ProgressStatus> progress)
    {
        if (activeClip == null)
        {
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
        }

        // Progress always starts at 0.0 and ends at 1.0. Nothing is reported in between.
        progress.Report(new ProgressStatus(0.0f, "Started ActiveClip " + activeClip.ClipId));

        var start = Stopwatch.GetTimestamp();

        // The target query is lazy. ProcessClip turns it into a list once, so the filter is not
        // rerun for each layer.
        var targets = motionEngineWorld.WorldView.GetItems<ClipTarget>().Where(t => t.Clip == activeClip.Clip);
        var curves = new ClipAnimationDto(activeClip.Clip.Name, activeClip.ClipId);

        // One path object is reused for the whole walk. Its segments hold the current layer and
        // its Key is overwritten for each curve group.
        var workingPath = new AnimatablePath();

        ProcessClip(itemIndexer, activeClip, targets, curves, workingPath);
        progress.Report(new ProgressStatus(1.0f, $"Completed in {Stopwatch.GetElapsedTime(start)}"));

        return curves;
    }

    private static void ProcessClip(ItemIndexer itemIndexer, ClipIndexer clipIndexer, IEnumerable<ClipTarget> targets, ClipAnimationDto curves, AnimatablePath workingPath)
    {
        // This is filled by TryResolveAnyNodeSegments through out, and it is only read after a
        // successful resolve.
        Node node = default!;
        List<ClipTarget> clipTargets = targets.ToList();

        foreach (AnimationLayer layer in clipIndexer.Clip.Layers)
        {
            LayerAnimationDto layerAnimationDto = new LayerAnimationDto(layer.Name);
            curves.Layers.Add(layerAnimationDto);

            // The layer segment stays on the path while all targets of this layer are compared,
            // and is cleared once the layer is done.
            workingPath.Segments.Add(new LayerSegment(layer.Name));
            foreach (ClipTarget target in clipTargets)
            {
                // Actor DTOs are keyed by the index id of the target, not by the target's name.
                AnimationModelIndex animationModelIndex = itemIndexer.GetKeyFor(target.Target);
                CurveActorAnimationDto curveActorAnimationDto = new CurveActorAnimationDto(animationModelIndex.Id);
                bool change = false;
                // A layer with no action or no curve collection still appears in the result, with
                // no targets.
                if (layer.Action?.CurveCollection != null)
                {
                    foreach (KeyValuePair<AnimatableReferenceKey, CurveCollection> curveGroup in layer.Action.CurveCollection)
                    {
                        workingPath.Key = curveGroup.Key.Key;
                        // A group is used only when its key, combined with the current layer
                        // segment, equals the target's own path.
                        if (!target.Path.Equals(workingPath) || curveGroup.Value.Curves == null)
                        {
                            continue;
                        }
                            
                        foreach (KeyValuePair<IAnimationPath, ICurve> curve in curveGroup.Value.Curves)
                        {
                            // Curves addressed by anything other than a node path are skipped.
                            if (!(curve.Key is NodeAnimationPath nodeAnimationPath))
                            {
                                continue;
                            }

                            // On failure the curve is skipped and node is not read.
                            if (!target.Target.TryResolveAnyNodeSegments(nodeAnimationPath.Segments, out node))
                            {
                                continue;
                            }
                            
                            // Position and Euler rotation give x, y, z channels and quaternions
                            // give x, y, z, w. Any other property segment adds nothing.
                            switch(nodeAnimationPath.PropertySegment)
                            {
                                case LocalPositionSegment:
                                {
                                    // A position curve of another type is skipped. The break
                                    // leaves the switch, not the loop.
                                    if(!(curve.Value is Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleVector3Curve vector3Curve))
                                    {
                                        break;
                                    }

                                    // |= on bools evaluates its right side every time, so each
                                    // channel is processed even after change is already true.
                                    change |= TryProcessCurve(vector3Curve.XCurve, clipIndexer, curveActorAnimationDto, node.Name, "position", "x");
                                    change |= TryProcessCurve(vector3Curve.YCurve, clipIndexer, curveActorAnimationDto, node.Name, "position", "y");
                                    change |= TryProcessCurve(vector3Curve.ZCurve, clipIndexer, curveActorAnimationDto, node.Name, "position", "z");
                                }
                                break;
                                case LocalRotationSegment rotationSegment:
                                    if(rotationSegment.IsEuler)
                                    {
                                        // An Euler rotation stored in another curve type is
                                        // skipped.
                                        if(!(curve.Value is Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleVector3Curve euler3Curve))
                                        {
                                            break;
                                        }

                                        change |= TryProcessCurve(euler3Curve.XCurve, clipIndexer, curveActorAnimationDto, node.Name, "rotation", "x");
                                        change |= TryProcessCurve(euler3Curve.YCurve, clipIndexer, curveActorAnimationDto, node.Name, "rotation", "y");
                                        change |= TryProcessCurve(euler3Curve.ZCurve, clipIndexer, curveActorAnimationDto, node.Name, "rotation", "z");
                                        break;
                                    }
                                    else
                                    {
                                        // Quaternion
                                        if(!(curve.Value is Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleQuaternionCurve quaternion4Curve))
                                        {
                                            break;
                                        }

                                        change |= TryProcessCurve(quaternion4Curve.XCurve, clipIndexer, curveActorAnimationDto, node.Name, "quaternion", "x");
                                        change |= TryProcessCurve(quaternion4Curve.YCurve, clipIndexer, curveActorAnimationDto, node.Name, "quaternion", "y");
                                        change |= TryProcessCurve(quaternion4Curve.ZCurve, clipIndexer, curveActorAnimationDto, node.Name, "quaternion", "z");
                                        change |= TryProcessCurve(quaternion4Curve.WCurve, clipIndexer, curveActorAnimationDto, node.Name, "quaternion", "w");
                                    }

                                    break;
                            }
                        }
                    }
                    
                    // A target is added only if at least one curve was processed. The add throws
                    // if the same id appears again for another target of this layer.
                    if(change)
                    {
                        layerAnimationDto.Targets.Add(animationModelIndex.Id, curveActorAnimationDto);    
                    }
                }
            }

            // Clearing the segments leaves the path empty for the next layer's segment.
            workingPath.Segments.Clear();
        }
    }

    /// <summary>
    /// Returns false only for a null channel, which adds nothing. Otherwise the keys are indexed on
    /// the clip indexer and the generated key DTO is stored.
    /// </summary>
    private static bool TryProcessCurve(Jalvorix.MotionEngine.SimpleAnimXCurves.SimpleFloatCurve curve, ClipIndexer clipIndexer, CurveActorAnimationDto curveActorAnimationDto, string nodeName, string property, string channel)
    {
        if (curve is null)
        {
            return false;
        }

        clipIndexer.IndexKeys(curve);

        AnimationCurveDto curveDto = new AnimationCurveDto()
        {
            Keys = clipIndexer.GenerateCurveDto(curve),
        };

        // Names look like "Hips-position-x". The same node, property and channel reached through
        // two curve groups give the same name.
        curveActorAnimationDto.Curves.Add($"{nodeName}-{property}-{channel}", curveDto);
        return true;
    }


}
