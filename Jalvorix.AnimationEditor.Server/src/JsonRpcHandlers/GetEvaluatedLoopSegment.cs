/*
 * Evaluates one segment of the active clip as a loop and returns it as an EvaluatedAnimationDto.
 * It first validates the request, then turns the tick pair and the flags into LoopParameters.
 * BuildLoopSegmentClip runs on the world view copy returned by CopyWorldView and yields the view,
 * loop clip and wrapping range that everything after it uses. Requested actors narrow that view
 * before BuildFrom samples it at the given frame rate. SetActiveClip must have run first, or
 * Handle throws.
 */
using System;
using System.Collections.Generic;
using Jalvorix.AnimationEditor.Server.dto;
using Jalvorix.AnimationEditor.Server.Extensions;
using Jalvorix.MotionEngine.Lacs.Constraints;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class GetEvaluatedLoopSegment
{
    public class Parameters
    {
        /// <summary>
        /// Handle reads only elements 0 and 1 as start and end ticks, so at least two are needed
        /// and extra ones are ignored.
        /// </summary>
        public long[] Segment { get; set; } = Array.Empty<long>();
        public bool ApplyLoopMagic { get; set; } = false;
        public bool ApplyClosedLoop { get; set; } = false;
        public bool ApplyStartFromOrigin { get; set; } = false;
        public bool ApplyLockAxis { get; set; } = false;
        /// <summary>
        /// Null means a 100 ms feather; a value must be zero or more.
        /// </summary>
        public long? TransitionTimeTicks { get; set; }
        public float FPS { get; init; }
        /// <summary>
        /// Null or empty leaves every actor in the evaluated view.
        /// </summary>
        public string[]? ActorIds { get; init; }
    }

    public static EvaluatedAnimationDto Handle(ClipIndexer activeClip, ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(parameters.FPS, 0, "param.FPS");

        // The range must be non-empty: [500, 500] is rejected just like [600, 500].
        if (parameters.Segment[0] >= parameters.Segment[1])
            throw new ArgumentException("Segment is illshaped. X must be less than Y.", nameof(parameters));
        // This runs after the parameter checks, so a malformed request is reported before a
        // missing clip.
        if (activeClip is null)
            throw new InvalidOperationException(
                "No active clip is set. Make sure to call SetActiveClip before trying to make any query.");
        if (parameters.TransitionTimeTicks.HasValue)
            ArgumentOutOfRangeException.ThrowIfNegative(parameters.TransitionTimeTicks.Value);

        var recordingRange = new TimeRange(
            TimeStruct.FromTicks(parameters.Segment[0]),
            TimeStruct.FromTicks(parameters.Segment[1]));

        var loopParameters = new LoopParameters
        {
            Segment = recordingRange,
            ApplyLoopMagic = parameters.ApplyLoopMagic,
            StartFromOrigin = parameters.ApplyStartFromOrigin,
            LockAxis = parameters.ApplyLockAxis,
            CloseLoop = parameters.ApplyClosedLoop,
            Feather = parameters.TransitionTimeTicks is null
                ? TimeStruct.OneMillisecond * 100
                : TimeStruct.FromTicks(parameters.TransitionTimeTicks.Value),
        };

        var (worldView, clip, wrappingRange) = motionEngineWorld.CopyWorldView().BuildLoopSegmentClip(activeClip.Clip,
            loopParameters);
        if (parameters.ActorIds is { Length: > 0 })
        {
            // A set, so repeated ids or ids that resolve to the same container count once.
            var explicitActors = new HashSet<AnimationModel>();
            foreach (var actorId in parameters.ActorIds)
            {
                // One unknown id fails the whole request; no partially filtered result is
                // returned.
                if (!itemIndexer.TryGetIndexedNode(actorId, out var actorRef))
                    throw new InvalidOperationException($"Actor with given id '{actorId}' cannot be found");

                explicitActors.Add(actorRef.IndexedContainer);
            }

            // Only ClipTarget items whose Target is one of the collected containers stay visible
            // to BuildFrom.
            worldView.AttachItemFilter<ClipTarget>(c => explicitActors.Contains(c.Target));
        }

        return EvaluatedAnimationDto.BuildFrom(worldView, clip, wrappingRange, itemIndexer, activeClip.ClipId,
            parameters.FPS);
    }
}
