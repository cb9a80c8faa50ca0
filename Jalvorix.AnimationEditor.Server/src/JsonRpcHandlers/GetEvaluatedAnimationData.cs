/*
 * Samples the active clip at a given frame rate into an evaluated animation DTO, optionally
 * limited to a set of actors. Handle checks the parameters, reports a start status and requires an
 * active clip. It copies the world view, and when actor ids are given it filters clip targets to
 * those actors. EvaluatedAnimationDto.BuildFrom then does the sampling on the filtered view.
 */
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.MotionEngine.Common.Progress;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.WorldView;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetEvaluatedAnimationData
{
    public class Parameters
    {
        public string ClipId { get; init; }
        public float FPS { get; init; }
        public string[] ActorIds { get; init; }

        /// <summary>
        /// Used in the start progress message. ActorIds is left out.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(ClipId)}: {ClipId}, {nameof(FPS)}: {FPS}";
        }
    }

    public static EvaluatedAnimationDto Handle(ClipIndexer? activeClip, ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, Parameters parameters, IProgress<ProgressStatus> progress)
    {
        ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));
        // Zero and negative rates throw before any progress is reported.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(parameters.FPS, 0.0f, $"{nameof(parameters)}.{nameof(Parameters.FPS)}");

        var start = Stopwatch.GetTimestamp();
        // The start status is sent before the active-clip check, so a request that then fails has
        // still reported a start.
        progress.Report(new ProgressStatus(0.0f, $"Started with params: {parameters}"));

        if (activeClip == null)
        {
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
        }

        var worldView = motionEngineWorld.CopyWorldView();

        // Null or empty means no actor filter: every clip target in the view is evaluated.
        if (parameters.ActorIds is not null && parameters.ActorIds.Length != 0)
        {
            // The set removes duplicates, so the same actor id given twice is kept once.
            HashSet<AnimationModel> explicitActors = new HashSet<AnimationModel>();
            foreach (var actorId in parameters.ActorIds)
            {
                if (!itemIndexer.TryGetIndexedNode(actorId, out var actorIndex))
                {
                    // One unknown id fails the whole request before any filter is attached.
                    throw new InvalidOperationException($"Actor with given id '{actorId}' cannot be found");
                }

                explicitActors.Add(actorIndex.IndexedContainer);
            }

            // Only clip targets whose target model is one of the listed actors stay in the copied
            // view.
            worldView.AttachItemFilter((ClipTarget c) => explicitActors.Contains(c.Target));
        }

        var evaluatedAnimationDto = EvaluatedAnimationDto.BuildFrom(worldView, activeClip.Clip, null, itemIndexer, activeClip.ClipId, parameters.FPS);

        progress.Report(new ProgressStatus(1.0f, $"Completed in {Stopwatch.GetElapsedTime(start)}"));

        return evaluatedAnimationDto;
    }
}
