/*
 * Samples an animation clip into flat per-frame arrays for every joint of every actor it drives,
 * and also turns engine curves into the same sampled form. BuildFrom collects the clip's targets
 * from the world view, picks a time range, and registers a read and a save callback for each
 * joint. It then steps an AnimationPlayer through each frame time, posing the targets and letting
 * each read callback append that joint's local rotation and position. After the last frame, the
 * save callbacks turn the collected lists into EvaluatedCurveDto objects.
 */
using System.Numerics;
using Jalvorix.MotionEngine.Common;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using Serilog;
using SimpleAnimXCurves = Jalvorix.MotionEngine.SimpleAnimXCurves;

namespace Jalvorix.AnimationEditor.Server.dto;

public class EvaluatedAnimationDto
{
    public EvaluatedAnimationDto(string name, long durationTicks, string clipId)
    {
        Name = name;
        DurationTicks = durationTicks;
        ClipId = clipId;
        Animations = new Dictionary<string, EvaluatedActorAnimationDto>();
    }

    public string Name { get; set; }

    public long DurationTicks { get; set; }

    public long Frames { get; set; }

    public string ClipId { get; set; }

    public Dictionary<string, EvaluatedActorAnimationDto> Animations { get; set; }

    /// <summary>
    /// Evaluates the clip frame by frame. For each joint, Rotation ends up holding 4 × Frames
    /// floats and Position 3 × Frames floats.
    /// </summary>
    public static EvaluatedAnimationDto BuildFrom(
        WorldView worldView,
        AnimationClip clip,
        TimeRange? evaluationRange,
        ItemIndexer itemIndexer,
        string clipId,
        float fps)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // A zero or negative frame rate throws here, before any work is done; worldView and
        // itemIndexer are not null-checked.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(fps, 0f);

        // find all clip targets for the given clip
        var clipTargets = worldView.GetItems<ClipTarget>()
            .Where(t => t.Clip == clip)
            .ToReadOnlyList();

        var targetMap = new AnimatableTargetCollection();

        foreach (var ct in clipTargets)
        {
            // TryAdd keeps the first target registered for a path, so any later clip target with
            // the same path is ignored.
            targetMap.Collection.TryAdd(ct.Path, ct.Target);
        }

        // The range is chosen in priority order: the explicit evaluation range, then the clip's
        // play range, then the earliest layer time plus the clip duration.
        TimeRange timeRange;
        if (evaluationRange != null)
        {
            timeRange = evaluationRange.Value;
        }
        else if (clip.PlayRange != null)
        {
            timeRange = clip.PlayRange.Value;
        }
        else
        {
            // For example, with a layer minimum of 2 s and a 5 s duration, the range is 2–7 s;
            // with no layer minimum it starts at zero.
            var min = clip.TryGetLayerMinimumTime(out var minimumTime) ? minimumTime : TimeStruct.Zero;
            timeRange = new TimeRange(min, min + clip.Duration);
        }

        var evaluatedClip = new EvaluatedAnimationDto(clip.Name, timeRange.Duration.Ticks, clipId);

        var executeActions = new List<(Action readAction, Action saveAction)>();

        foreach (var ct in clipTargets)
        {
            var actor = itemIndexer.GetKeyFor(ct.Target);

            // Only the first clip target seen for an actor id builds that actor's joints. Another
            // target mapping to the same actor adds no callbacks.
            if (!evaluatedClip.Animations.ContainsKey(actor.Id))
            {
                var actorAnimation = new EvaluatedActorAnimationDto(actor.Id);
                evaluatedClip.Animations.Add(actor.Id, actorAnimation);

                foreach (var node in new NodeTreeIterator(ct.Target.Root))
                {
                    var jointAnimation = new EvaluatedJointAnimationDto();
                    // Dictionary.Add throws if two nodes in the tree share a name.
                    actorAnimation.JointAnimations.Add(node.Name, jointAnimation);

                    var rotationValues = new List<float>();
                    var positionValues = new List<float>();

                    executeActions.Add((ReadAction, SaveAction));

                    // The local functions below capture node and the per-joint lists, so each
                    // pair writes only to its own joint.
                    continue;

                    // Rotation Y and Z and position X are negated before storing. Each call
                    // appends one frame: four rotation floats and three position floats.
                    void ReadAction()
                    {
                        var q = node.LocalRotation;
                        rotationValues.Add(q.X);
                        rotationValues.Add(-q.Y);
                        rotationValues.Add(-q.Z);
                        rotationValues.Add(q.W);

                        var position = node.LocalPosition;
                        positionValues.Add(-position.X);
                        positionValues.Add(position.Y);
                        positionValues.Add(position.Z);
                    }

                    // Converts the accumulated lists into arrays once, after sampling has
                    // finished.
                    void SaveAction()
                    {
                        jointAnimation.Rotation = EvaluatedCurveDto.BuildFrom(fps, rotationValues);
                        jointAnimation.Position = EvaluatedCurveDto.BuildFrom(fps, positionValues);
                    }
                }
            }
        }

        // The @ operator destructures the key collection, so the log lists the actor ids being
        // evaluated.
        Log.Information("Evaluated animation, {ClipId}, {@DevaluatedClip}", clipId, evaluatedClip.Animations.Keys);
        var player = new AnimationPlayer();

        var startTime = timeRange.Start;
        var endTime = timeRange.End;

        foreach (var currentTime in FrameTimeEnumerable.AllFrameTimesWithFPS(startTime, endTime, fps))
        {
            // The targets must be posed before the read callbacks run, because those callbacks
            // read each node's current local transform.
            player.PlaybackAtTime(clip, targetMap, currentTime);

            foreach (var actions in executeActions)
            {
                actions.readAction();
            }

            // Counts sampled times, so Frames matches the number of entries each read callback
            // appended.
            evaluatedClip.Frames += 1;
        }

        foreach (var actions in executeActions)
        {
            actions.saveAction();
        }

        return evaluatedClip;
    }
}

/// <summary>
/// Stores a frame rate and a flat array in which the components of each frame are laid end to end:
/// for example, X,Y,Z,W for frame 0, then X,Y,Z,W for frame 1.
/// </summary>
public class EvaluatedCurveDto(float fps, float[] values)
{
    public float FPS { get; set; } = fps;

    public float[] Values { get; set; } = values;

    internal static EvaluatedCurveDto BuildFrom(float fps, List<float> values)
    {
        return new EvaluatedCurveDto(fps, values.ToArray());
    }

    internal static EvaluatedCurveDto BuildFrom(SimpleAnimXCurves.SimpleFloatCurve curve, float fps)
    {
        // An empty curve yields an empty array instead of querying start and end times.
        if (curve.IsEmpty)
        {
            return new EvaluatedCurveDto(fps, []);
        }

        var startTime = curve.GetStartTime();
        var endTime = curve.GetEndTime();
        var frameTimes = FrameTimeEnumerable.AllFrameTimesWithFPS(startTime, endTime, fps);
        var values = frameTimes
            .Select(curve.Evaluate)
            .ToList();

        return new EvaluatedCurveDto(fps, values.ToArray());
    }

    private static EvaluatedCurveDto BuildFrom(SimpleAnimXCurves.SimpleVector3Curve curve, float fps)
    {
        var startTime = curve.GetStartTime();
        var endTime = curve.GetEndTime();
        // Presizes the list for the expected frame count times three floats. For example, 0–1 s at
        // 30 fps gives (30 + 1) × 3 = 93. This only affects allocation; the enumerator decides the
        // real count.
        var values = new List<float>(((int)Math.Ceiling((endTime - startTime).GetSeconds<float>() * fps) + 1) * 3);
        var frameTimes = FrameTimeEnumerable.AllFrameTimesWithFPS(startTime, endTime, fps);
        foreach (var frameTime in frameTimes)
        {
            var value = curve.Evaluate(frameTime);

            values.Add(value.X);
            values.Add(value.Y);
            values.Add(value.Z);
        }

        return new EvaluatedCurveDto(fps, values.ToArray());
    }

    /// <summary>
    /// These private overloads do not check IsEmpty themselves. They rely on the ICurve dispatcher
    /// below to filter out null and empty curves first.
    /// </summary>
    private static EvaluatedCurveDto BuildFrom(SimpleAnimXCurves.SimpleQuaternionCurve curve, float fps)
    {
        var startTime = curve.GetStartTime();
        var endTime = curve.GetEndTime();
        var values = new List<float>(((int)Math.Ceiling((endTime - startTime).GetSeconds<float>() * fps) + 1) * 4);
        var frameTimes = FrameTimeEnumerable.AllFrameTimesWithFPS(startTime, endTime, fps);
        foreach (var frameTime in frameTimes)
        {
            var value = curve.Evaluate(frameTime);

            values.Add(value.X);
            values.Add(value.Y);
            values.Add(value.Z);
            values.Add(value.W);
        }

        return new EvaluatedCurveDto(fps, values.ToArray());
    }

    private static EvaluatedCurveDto BuildFrom(SimpleAnimXCurves.RealQuaternionCurve curve, float fps)
    {
        var startTime = curve.GetStartTime();
        var endTime = curve.GetEndTime();
        var values = new List<float>(((int)Math.Ceiling((endTime - startTime).GetSeconds<float>() * fps) + 1) * 4);
        var frameTimes = FrameTimeEnumerable.AllFrameTimesWithFPS(startTime, endTime, fps);
        foreach (var frameTime in frameTimes)
        {
            var value = curve.Evaluate(frameTime);

            values.Add(value.X);
            values.Add(value.Y);
            values.Add(value.Z);
            values.Add(value.W);
        }

        return new EvaluatedCurveDto(fps, values.ToArray());
    }

    /// <summary>
    /// Null or empty curves give an empty array. Otherwise the first matching pattern picks the
    /// overload, and any other curve type throws NotSupportedException.
    /// </summary>
    internal static EvaluatedCurveDto BuildFrom(MotionEngine.CurveAbstraction.ICurve curve, float fps)
    {
        if (curve is null || curve.IsEmpty)
        {
            return new EvaluatedCurveDto(fps, []);
        }

        var resultDto = curve switch
        {
            SimpleAnimXCurves.SimpleVector3Curve sv3curve => BuildFrom(sv3curve, fps),
            SimpleAnimXCurves.SimpleQuaternionCurve svqcurve => BuildFrom(svqcurve, fps),
            SimpleAnimXCurves.RealQuaternionCurve rqcurve => BuildFrom(rqcurve, fps),
            SimpleAnimXCurves.SimpleFloatCurve fcurve => BuildFrom(fcurve, fps),
            _ => throw new NotSupportedException($"Input curve is of a not supported type '{curve}'.")
        };

        return resultDto;
    }

    /// <summary>
    /// Samples a Vector3 curve as quaternions through EvaluateAsQuaternion, storing four floats per
    /// frame instead of three.
    /// </summary>
    internal static EvaluatedCurveDto BuildQuaternionFrom(SimpleAnimXCurves.SimpleVector3Curve curve, float fps)
    {
        if (curve.IsEmpty)
        {
            return new EvaluatedCurveDto(fps, Array.Empty<float>());
        }

        var startTime = curve.GetStartTime();
        var endTime = curve.GetEndTime();
        var values = new List<float>(((int)Math.Ceiling((endTime - startTime).GetSeconds<float>() * fps) + 1) * 4);
        var frameTimes = FrameTimeEnumerable.AllFrameTimesWithFPS(startTime, endTime, fps);
        foreach (var frameTime in frameTimes)
        {
            var value = curve.EvaluateAsQuaternion(frameTime);

            values.Add(value.X);
            values.Add(value.Y);
            values.Add(value.Z);
            values.Add(value.W);
        }

        return new EvaluatedCurveDto(fps, values.ToArray());
    }
}

public class EvaluatedJointAnimationDto
{
    public EvaluatedCurveDto Position { get; set; }

    public EvaluatedCurveDto Rotation { get; set; }

    public EvaluatedCurveDto Scale { get; set; }
}
