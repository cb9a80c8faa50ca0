/*
 * Builds a SceneManifest from the live world view. It adds one ActorInfo for each AnimationModel
 * and one ClipInfo for each AnimationClip, with the clip's targeted actor ids and its segments.
 * All ids come from the ItemIndexer, and names and timings come from the items themselves.
 */
using System.Collections.Generic;
using System.Linq;
using Jalvorix.AnimationEditor.Server.Models;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetSceneManifest
{
    public static SceneManifest Handle(ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, SceneOverview sceneOverview)
    {
        var result = new SceneManifest { SceneOverview = sceneOverview, };
        var worldView = motionEngineWorld.WorldView;

        foreach (var actor in worldView.GetItems<AnimationModel>())
        {
            var root = actor.Root;
            // The actor's display name is taken from its root node, not from the model.
            var actorInfo = new ActorInfo { Id = itemIndexer.GetKeyFor(actor).Id, Name = root.Name, };
            result.Actors.Add(actorInfo);
        }

        foreach (var clip in worldView.GetItems<AnimationClip>())
        {
            // A set, so several ClipTargets binding one clip to the same actor give a single id.
            var targetIds = new HashSet<string>();
            // Every ClipTarget is scanned once per clip, so the work grows with clips times
            // targets.
            foreach (var clipTarget in worldView.GetItems<ClipTarget>())
            {
                if (clipTarget.Clip != clip)
                    continue;

                targetIds.Add(itemIndexer.GetKeyFor(clipTarget.Target).Id);
            }
            
            result.Clips.Add(new ClipInfo
            {
                Id = itemIndexer.GetKeyFor(clip).Id,
                Name = clip.Name,
                ClipSource = clip.ClipSource ?? default,
                TargetIds = targetIds,
                Segments = worldView.GetItems<ClipSegment>()
                    .Where(cs => cs.Clip == clip)
                    .Select(cs => new SegmentInfo
                    {
                        Id = itemIndexer.GetKeyFor(cs).Id,
                        TrackId = cs.TrackId,
                        Name = cs.Name,
                        Start = cs.Range.Start.Ticks,
                        End = cs.Range.End.Ticks,
                        ApplyLoopMagic = cs.ApplyLoopMagic,
                        ApplyLockAxis = cs.ApplyLockAxis,
                        ApplyClosedLoop = cs.ApplyClosedLoop,
                        ApplyStartFromOrigin = cs.ApplyStartFromOrigin,
                        TransitionTimeTicks = cs.TransitionTimeTicks,
                    })
                    .ToList(),
                Duration = clip.Duration.GetSeconds<double>(),
            });
        }

        return result;
    }
}
