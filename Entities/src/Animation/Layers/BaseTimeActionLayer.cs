/*
 * Defines an abstract timeline layer that places a time-based action on a clip. It converts
 * between clip time and action time: clip time is shifted by the layer range's start, and the rest
 * goes through the time transform, with the reverse path for converting back. The start and end a
 * layer reports come from its own range when that range has a nonzero duration, otherwise from the
 * action's data range mapped into clip time. The play passes use these conversions to skip times
 * outside the layer, evaluate the blend curve at action time and give the action a BlendMethod
 * built from the layer's blend mode. Curve and reset passes lock on the typed action, and the
 * static single-thread switch chooses between sequential and parallel curve playback.
 */
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.TimeTransform;
using Entities.Helper;
using Entities.Persistence.IWorld;
using MessagePack;
using System;
using System.Threading.Tasks;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Events;
using Entities.Animation.Layers.Private;

namespace Entities.Animation.Layers
{
    /// <summary>
    /// typedAction below is marked IgnoreMember and is therefore not serialized; subclasses produce
    /// it from their own serialized state.
    /// </summary>
    [MessagePackObject()]
    /// <summary>
    /// This class is for actions in the story
    /// Time actions are actions that occur over time/have a duration
    /// They are layers that can point to any action that is time based
    /// </summary>
    public abstract class BaseTimeActionLayer : BaseLayer
    {
        #region references
        /// <summary>
        /// Every play, constraint and reset pass in this class does nothing, or returns false, when
        /// this is null or not of the type the pass needs.
        /// </summary>
        [IgnoreMember]
        public abstract TimeAction typedAction { get; }
        #endregion

        /// <summary>
        /// Used in cases where you need to play clips, but also need the results immediately
        /// such as in recording situations and unit test situations
        /// </summary>
        [IgnoreMember]
        public static bool FORCE_SINGLE_THREAD { get; private set; } = false;


        #region members
        /// <summary>
        /// This remaps a clip's play speed
        /// Value 1, which is default, remaps the timeline 1:1
        /// Value 0, will just freeze time at start of clip
        /// Any negative values will cause graphs to be negated 
        /// </summary>
        [Key("timetransform")]
        [ExposedProperty("Time Transform", customSetter = nameof(CopyTimeTransformFrom))]
        public BaseTimeTransform timeTransform { get; set; } = new ActionTimeTransform();
        /// <summary>
        /// Acts as the exposed property's custom setter: values are copied into the existing
        /// transform instead of replacing it, so the same instance and its concrete type stay in
        /// place.
        /// </summary>
        public void CopyTimeTransformFrom(BaseTimeTransform newTimeTransform)
        {
            timeTransform.CopyFrom(newTimeTransform);
        }
        #endregion

        #region Constructors
        public BaseTimeActionLayer() : base()
        {
        }
        #endregion

        #region TimeTransform methods      
        /// <summary>
        /// Only an ActionTimeTransform yields a result; any other transform returns false and
        /// leaves start and end untouched. A transform duration of at most 0.001 seconds in
        /// magnitude counts as unset, so a duration of 0.0005 s falls back to the action's data
        /// range. In that fallback, false is returned only when the action is not a TimeAction.
        /// </summary>
        public bool GetTimeTransformStartEnd(ref Time start, ref Time end)
        {
            if (timeTransform is ActionTimeTransform actionTransform)
            {
                var duration = actionTransform.duration;
                // The tolerance is applied to the absolute value, so a negative transform duration
                // such as -2 s still counts as set.
                if (Math.Abs(duration.GetSecondsDouble()) > 0.001)
                {
                    start.SetTicks(actionTransform.actionStart.GetTicks());
                    end.SetTicks(actionTransform.actionEnd.GetTicks());
                    return true;
                }
                else
                {
                    if (action is TimeAction timeAction)
                    {
                        start.SetTicks(timeAction.dataRange.GetStart().GetTicks());
                        end.SetTicks(timeAction.dataRange.GetEnd().GetTicks());
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// TimeLong counterpart with the same three outcomes; ticks are copied directly into the
        /// caller's variables.
        /// </summary>
        public bool GetTimeTransformStartEnd(ref TimeLong start, ref TimeLong end)
        {
            if (timeTransform is ActionTimeTransform actionTransform)
            {
                var duration = actionTransform.duration;
                if (Math.Abs(duration.GetSecondsDouble()) > 0.001)
                {
                    start.SetTicks(actionTransform.actionStart.GetTicks());
                    end.SetTicks(actionTransform.actionEnd.GetTicks());
                    return true;
                }
                else
                {
                    if (action is TimeAction timeAction)
                    {
                        start.SetTicks(timeAction.dataRange.GetStart().GetTicks());
                        end.SetTicks(timeAction.dataRange.GetEnd().GetTicks());
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Same rules, written into the caller's range object; the fallback copies the whole data
        /// range through CopyFrom.
        /// </summary>
        public bool GetTimeTransformStartEnd(ref ITimeRange output)
        {
            if (timeTransform is ActionTimeTransform actionTransform)
            {
                var duration = actionTransform.duration;
                if (Math.Abs(duration.GetSecondsDouble()) > 0.001)
                {
                    output.SetStart(actionTransform.actionStart);
                    output.SetEnd(actionTransform.actionEnd);
                    return true;
                }
                else
                {
                    if (action is TimeAction timeAction)
                    {
                        output.CopyFrom(timeAction.dataRange);
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        #region Getters
        /// <summary>
        /// This interprets the given or resolved timeline and the action to figure
        /// out what start and end times it will take in cliptime
        /// </summary>
        public bool GetRangeStartEnd(ref Time start, ref Time end)
        {
            // A positive range duration returns the range as is, and a negative one swaps the
            // ends, writing GetEnd into start and GetStart into end. A zero duration falls back to
            // the action's data range mapped into clip time, and returns false only if the action
            // is not a TimeAction.
            bool success = false;
            //if the start/end of a clip is valid (not zero)
            if (range.duration.GetSeconds() > 0)
            {
                start.SetTicks(range.GetStart().GetTicks());
                end.SetTicks(range.GetEnd().GetTicks());
                success = true;
            }
            else if (range.duration.GetSeconds() < 0)
            {
                start.SetTicks(range.GetEnd().GetTicks());
                end.SetTicks(range.GetStart().GetTicks());
                success = true;
            }
            else
            {
                if (action is TimeAction timeAction)
                {
                    var dataRange = timeAction.dataRange;
                    // ToClipTime assigns through its out parameter, replacing the caller's start
                    // and end; if the transform maps 0 s and 4 s to themselves and the range
                    // starts at 10 s, a data range of 0 to 4 s becomes 10 to 14 s.
                    ToClipTime(new Time(dataRange.GetStart().GetSeconds()), out start);
                    ToClipTime(new Time(dataRange.GetEnd().GetSeconds()), out end);
                    success = true;
                }
            }
            return success;
        }
        /// <summary>
        /// Same three cases as the Time overload, but durations compare against TimeLong.zero and
        /// the data range is converted without going through seconds.
        /// </summary>
        public bool GetRangeStartEnd(ref TimeLong start, ref TimeLong end)
        {
            bool success = false;
            //if the start/end of a clip is valid (not zero)
            if (range.duration > TimeLong.zero)
            {
                start.SetTicks(range.GetStart().GetTicks());
                end.SetTicks(range.GetEnd().GetTicks());
                success = true;
            }
            else if (range.duration < TimeLong.zero)
            {
                start.SetTicks(range.GetEnd().GetTicks());
                end.SetTicks(range.GetStart().GetTicks());
                success = true;
            }
            else
            {
                if (action is TimeAction timeAction)
                {
                    var dataRange = timeAction.dataRange;
                    ToClipTime(dataRange.GetStart(), out start);
                    ToClipTime(dataRange.GetEnd(), out end);
                    success = true;
                }
            }
            return success;
        }
        /// <summary>
        /// Fills a TimeRange in seconds; in the zero-duration case the data range is copied first
        /// and then shifted into clip time in place.
        /// </summary>
        public bool GetRangeStartEnd(ref TimeRange output)
        {
            bool success = false;
            //if the start/end of a clip is valid (not zero)
            if (range.duration > TimeLong.zero)
            {
                output.SetStart(range.GetStart().GetSeconds());
                output.SetEnd(range.GetEnd().GetSeconds());
                success = true;
            }
            else if (range.duration < TimeLong.zero)
            {
                output.SetStart(range.GetEnd().GetSeconds());
                output.SetEnd(range.GetStart().GetSeconds());
                success = true;
            }
            else
            {
                if (action is TimeAction timeAction)
                {
                    output.CopyFrom(timeAction.dataRange);
                    ToClipTime(ref output);
                    success = true;
                }
            }
            return success;
        }
        /// <summary>
        /// TimeLong range variant of the same logic, copying the range's TimeLong values directly.
        /// </summary>
        public bool GetRangeStartEnd(ref TimeRangeLong output)
        {
            bool success = false;
            //if the start/end of a clip is valid (not zero)
            if (range.duration > TimeLong.zero)
            {
                output.SetStart(range.GetStart());
                output.SetEnd(range.GetEnd());
                success = true;
            }
            else if (range.duration < TimeLong.zero)
            {
                output.SetStart(range.GetEnd());
                output.SetEnd(range.GetStart());
                success = true;
            }
            else
            {
                if (action is TimeAction timeAction)
                {
                    output.CopyFrom(timeAction.dataRange);
                    ToClipTime(ref output);
                    success = true;
                }
            }
            return success;
        }

        /// <summary>
        /// Widens the layer's range by the transform's action start and end. Trace: with a range of
        /// 10 to 14, a transform action start of 2 and end of 6, and a data range ending at 8,
        /// start becomes 10 - 2 = 8 and end becomes 14 + 8 - 6 = 16.
        /// </summary>
        public void GetUntrimmedRangeStartEnd(ref TimeLong start, ref TimeLong end)
        {
            //get the hard start and hard end of the clip
            TimeLong oldStart = TimeLong.zero;
            TimeLong oldEnd = TimeLong.zero;

            TimeLong timetransformStart = TimeLong.zero;
            TimeLong timetransformEnd = TimeLong.zero;

            // The return value is ignored; when no range can be resolved, oldStart and oldEnd stay
            // zero and still feed the arithmetic below.
            GetRangeStartEnd(ref oldStart, ref oldEnd);
            // Without a usable ActionTimeTransform, the plain range is returned unchanged.
            if (!GetTimeTransformStartEnd(ref timetransformStart, ref timetransformEnd))
            {
                start = oldStart;
                end = oldEnd;
                return;
            }
            // When the action is not a TimeAction, start and end keep whatever values the caller
            // passed in.
            if (action is TimeAction timeAction)
            {
                var dataRange = timeAction.dataRange;
                start = oldStart - timetransformStart;
                end = oldEnd + dataRange.end - timetransformEnd;
            }
        }
        /// <summary>
        /// Time counterpart; the data range end is converted through seconds into a Time before the
        /// arithmetic.
        /// </summary>
        public void GetUntrimmedRangeStartEnd(ref Time start, ref Time end)
        {
            //get the hard start and hard end of the clip
            Time oldStart = Time.zero;
            Time oldEnd = Time.zero;

            Time timetransformStart = Time.zero;
            Time timetransformEnd = Time.zero;

            GetRangeStartEnd(ref oldStart, ref oldEnd);
            if (!GetTimeTransformStartEnd(ref timetransformStart, ref timetransformEnd))
            {
                start = oldStart;
                end = oldEnd;
                return;
            }
            if (action is TimeAction timeAction)
            {
                var dataRange = timeAction.dataRange;
                start = oldStart - timetransformStart;
                end = oldEnd + new Time(dataRange.end.GetSeconds()) - timetransformEnd;
            }
        }
        #endregion
        /// <summary>
        /// These forward the action's animatable collection events to the layer's reference-key
        /// hooks; subclasses attach them to the action they point to, as
        /// LiveTimeActionReferenceLayer does.
        /// </summary>
        protected void Action_OnAnimatableAdded(object sender, BaseAnimatableReference e)
        {
            OnAnimatableReferenceKeyAdded(e);
        }

        protected void Action_OnAnimatableRemoved(object sender, BaseAnimatableReference e)
        {
            OnAnimatableReferenceKeyRemoved(e);
        }

        #region Workers
        /// <summary>
        /// converts a time in clip space to actionspace
        /// however, if it's not inside of layer space, it returns false
        /// </summary>
        /// <param name="cliptime"></param>
        /// <param name="actiontime"></param>
        /// <returns></returns>
        public bool ToActionTime(Time cliptime, out Time actiontime)
        {
            // A time outside the layer yields false with actiontime set to zero, so callers must
            // check the return value rather than the zero.
            if (InsideLayer(cliptime))
            {
                actiontime = ToActionTime(cliptime);
                return true;
            }
            else
            {
                actiontime = Time.zero;
                return false;
            }
        }
        /// <summary>
        /// TimeLong counterpart, with the same inside check and zero on failure.
        /// </summary>
        public bool ToActionTime(TimeLong cliptime, out TimeLong actiontime)
        {
            if (InsideLayer(cliptime))
            {
                actiontime = ToActionTime(cliptime);
                return true;
            }
            else
            {
                actiontime = TimeLong.zero;
                return false;
            }
        }

        /// <summary>
        /// Each end of output is converted only when the matching end of the layer's own range, not
        /// of output, passes InsideLayer. The result is true if at least one end was converted, and
        /// an end that is not converted keeps its clip-time value.
        /// </summary>
        public bool ToActionTime(ref TimeRange output)
        {
            bool success = false;
            if (InsideLayer(range.GetStart()))
            {
                output.SetStart(ToActionTime(output.start));
                success = true;
            }
            if (InsideLayer(range.GetEnd()))
            {
                output.SetEnd(ToActionTime(output.end));
                success = true;
            }
            return success;
        }
        /// <summary>
        /// TimeLong range variant with the same per-end checks.
        /// </summary>
        public bool ToActionTime(ref TimeRangeLong output)
        {
            bool success = false;
            if (InsideLayer(range.GetStart()))
            {
                output.SetStart(ToActionTime(output.start));
                success = true;
            }
            if (InsideLayer(range.GetEnd()))
            {
                output.SetEnd(ToActionTime(output.end));
                success = true;
            }
            return success;
        }
        #endregion
        /// <summary>
        /// Converts time in clipspace (clock where time 0 is at the start of the clip; and expects that it's inside the clip)
        /// into actionspace (worldspace or clock where time 0 is at the start of hte whole timeline)
        /// </summary>
        public Time ToActionTime(Time cliptime)
        {
            // Subtracting the layer's start first gives the transform a time relative to the clip:
            // with a range starting at 10 s, a clip time of 12 s reaches RemapTimeToAction as 2 s.
            return timeTransform.RemapTimeToAction(cliptime - range.GetStart().GetSeconds());
        }
        public TimeLong ToActionTime(TimeLong cliptime)
        {
            // Same shift, done in ticks for TimeLong.
            return timeTransform.RemapTimeToAction(cliptime - range.GetStart().GetTicks());
        }
        /// <summary>
        /// returns false if the time is before the start or after the end of the clip
        /// </summary>
        internal bool InsideLayer(Time cliptime)
        {
            //in this case, clip time ends at start
            if (cliptime < range.GetStart().GetSeconds())
            {
                return false;
            }
            //in this case, clip time ends at zero
            else if (range.IsZeroLength() == false && cliptime > range.GetEnd().GetSeconds() && !holdLastFrame)
            {
                // A zero-length range skips the end check, so every time at or after its start
                // counts as inside. With a range from 10 to 15 s, 16 s is outside unless
                // holdLastFrame is set, while 15 s is still inside because the comparison is
                // strict.
                return false;
            }

            return true;
        }
        /// <summary>
        /// TimeLong version compares the range's TimeLong values directly, with the same boundary
        /// rules.
        /// </summary>
        internal bool InsideLayer(TimeLong cliptime)
        {
            //in this case, clip time ends at start
            if (cliptime < range.GetStart())
            {
                return false;
            }
            //in this case, clip time ends at zero
            else if (range.IsZeroLength() == false && cliptime > range.GetEnd() && !holdLastFrame)
            {
                return false;
            }

            return true;
        }
        #region Converters
        /// <summary>
        /// Inverse of ToActionTime: the transform maps action time onto layer-local time, then the
        /// range start is added, so a local 2 s on a range starting at 10 s gives a clip time of 12
        /// s.
        /// </summary>
        public void ToClipTime(Time actionTime, out Time clipTime)
        {
            clipTime = timeTransform.RemapTimeToLayer(actionTime) + range.GetStart().GetSeconds();
        }
        public void ToClipTime(TimeLong actionTime, out TimeLong clipTime)
        {
            clipTime = timeTransform.RemapTimeToLayer(actionTime) + range.GetStart().GetTicks();
        }
        /// <summary>
        /// Converts both ends of the range in place, remapping each end separately before adding
        /// the layer start.
        /// </summary>
        public void ToClipTime(ref TimeRange actionRange)
        {
            actionRange.SetStart(timeTransform.RemapTimeToLayer(actionRange.start) + range.GetStart().GetSeconds());
            actionRange.SetEnd(timeTransform.RemapTimeToLayer(actionRange.end) + range.GetStart().GetSeconds());
        }
        public void ToClipTime(ref TimeRangeLong actionRange)
        {
            actionRange.SetStart(timeTransform.RemapTimeToLayer(actionRange.start) + range.GetStart());
            actionRange.SetEnd(timeTransform.RemapTimeToLayer(actionRange.end) + range.GetStart());
        }
        #endregion
        #region Layer Splitting

        /// <summary>
        /// Plays the curves of the action on the given animatables at the given time
        /// </summary>
        /// <param name="clipTime"></param>
        /// <param name="animatables"></param>
        /// <param name="inClipSpace"></param>
        /// <param name="forcePlay"></param>
        internal override void PlayAnimationPass(TimeLong clipTime, ReadOnlySpan<BaseAnimatableReference> animatables, bool inClipSpace = true, bool forcePlay = false)
        {
            // The checks run in order: missing action, then an inactive layer unless forcePlay is
            // set, then a direct data assignment, which ends the pass whenever it reports that it
            // handled the time.
            if (typedAction == null)
            {
                return;
            }
            if (forcePlay == false && isLayerActive == false)
            {
                return;
            }
            if(PlayDirectDataAssignmentIfAvailable(clipTime, animatables))
            {
                return;
            }
            //convert into action time
            TimeLong actionTime = clipTime;
            // When inClipSpace is false, the incoming time is already action time and is used as
            // is; otherwise a time outside the layer ends the pass without touching any
            // animatable.
            if (inClipSpace)
            {
                if (ToActionTime(clipTime, out actionTime) == false)
                {
                    return;
                }
            }
            // Curves are played with a Time built from seconds, while the blend curve below is
            // evaluated with the TimeLong action time.
            var actionTimeSingle = new Time(actionTime.GetSeconds());
            // With no blend curve the weight is 0; in Replace mode the weight has no effect,
            // because BlendMethod.Get builds ReplaceBlend without it.
            float blendValue = Convert.ToSingle(blend?.Evaluate(actionTime) ?? 0);
            BlendMethod BlendMethod = BlendMethod.Get(blendMode, blendValue);
            
            // In single-thread mode the animatables are played one after another on the calling
            // thread, in span order, and no lock is taken.
            if (FORCE_SINGLE_THREAD)
            {
                foreach (var animatable in animatables)
                {
                    typedAction.PlayCurvesPass(actionTimeSingle, BlendMethod, animatable);
                }
            }
            else
            {
                // The lock on the action orders this pass against other code locking the same
                // action, such as ResetDriversAndConstraints. It is held until Parallel.ForEach
                // has finished every animatable, and inside it PlayCurvesPass runs concurrently
                // for different animatables of the same action.
                lock (typedAction)
                {
                    // A ReadOnlySpan cannot be captured by a lambda, so the animatables are copied
                    // to an array for Parallel.ForEach.
                    var array = animatables.ToArray();
                    Parallel.ForEach(array, (a) =>
                    {
                        typedAction.PlayCurvesPass(actionTimeSingle, BlendMethod, a);
                    });
                }
            }
        }
        /// <summary>
        /// Only actions implementing ISimulationAction are stepped, and only when the clip time is
        /// inside the layer; unlike the curve pass there is no forcePlay and no blend.
        /// </summary>
        internal override void PlaySimulationsPass(TimeLong clipTime, ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            if (isLayerActive == false)
            {
                return;
            }
            if (typedAction is ISimulationAction simulationAction)
            {
                if (ToActionTime(clipTime, out var actionTime))
                {
                    simulationAction.PlaySimulations(animatables, actionTime, new TimeLong(0.01), false);
                }
            }
        }
        /// <summary>
        /// Returns false when the layer is inactive, has no action or the time lies outside it;
        /// otherwise it returns the action's constraint pass result, weighted by the same blend
        /// rules as the curve pass.
        /// </summary>
        internal override bool PlayConstraints(TimeLong clipTime, ReadOnlySpan<BaseAnimatableReference> animatables, bool immediatePass, IPostProcessable postProcessable)
        {
            if (isLayerActive == false)
            {
                return false;
            }
            if (typedAction != null)
            {
                if (ToActionTime(clipTime, out TimeLong actionTime))
                {
                    Time actionTimeSingle = new Time(actionTime.GetSeconds());
                    float blendValue = (float)(blend?.Evaluate(actionTime) ?? 0f);
                    BlendMethod BlendMethod = BlendMethod.Get(blendMode, blendValue);

                    return typedAction.PlayConstraintsPass(animatables, actionTimeSingle, BlendMethod, immediatePass, postProcessable);
                }
            }
            return false;
        }

        /// <summary>
        /// Works in two steps: every non-null constraint is de-executed on all animatables first,
        /// then each animatable's clip pass is reset one at a time.
        /// </summary>
        internal override void ResetDriversAndConstraints(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            if (isLayerActive == false)
            {
                return;
            }
            if (typedAction == null)
            {
                return;
            }
            //this resets all the constraints
            for (int i = 0; i < typedAction.constraints.containers.Count; i++)
            {
                // Containers and their constraints may be null and are then skipped.
                TimeConstraintContainer? constraintBehavior = typedAction.constraints.containers[i];
                if (constraintBehavior?.constraint != null)
                {
                    constraintBehavior.constraint.DeExecute(animatables);
                }
            }
            //now, we need to do end curves pass
            //end curve passes are all specialized for each type of curve
            foreach (var animatable in animatables)
            {
                // The lock is taken once per animatable, so a curve pass on the same action cannot
                // run during a single reset but may run between two of them.
                lock (typedAction)
                {
                    typedAction.ResetClipPass(animatable);
                }
            }   
        }
        #endregion
    }
    /// <summary>
    /// Combines two values of several types under one blend rule; layers get one per pass from Get,
    /// using their blend mode and evaluated weight.
    /// </summary>
    public abstract class BlendMethod
    {
        /// <summary>
        /// Shared replace instance; Get does not return it and builds a new ReplaceBlend each time
        /// instead.
        /// </summary>
        public static BlendMethod replace { get; set; } = new ReplaceBlend();
        public abstract float Evaluate(float value1, float value2);
        public abstract object Evaluate(object value1, object value2, bool scale);
        public abstract System.Numerics.Quaternion Evaluate(System.Numerics.Quaternion value1, System.Numerics.Quaternion value2);
        public abstract System.Numerics.Vector3 Evaluate(System.Numerics.Vector3 value1, System.Numerics.Vector3 value2, bool scale);
        public abstract System.Numerics.Vector3 Evaluate(System.Numerics.Vector3 value1, System.Numerics.Vector3 value2);
        public abstract bool Evaluate(bool value1, bool value2);
        /// <summary>
        /// Additive and Blend carry the weight, so Get(Blend, 0.25) yields a LinearBlend with 0.25.
        /// Replace and any unlisted mode yield a ReplaceBlend that takes no weight, and a new
        /// object is created on every call.
        /// </summary>
        public static BlendMethod Get(BlendMode mode, float blendvalue = 1.0f)
        {
            switch (mode)
            {
                case BlendMode.Additive:
                    return new AdditiveBlend(blendvalue);
                case BlendMode.Blend:
                    return new LinearBlend(blendvalue);
                case BlendMode.Replace:
                default:
                    return new ReplaceBlend();
            }
        }
    }
}
