/*
 * Replays a locomotion layer's action on the cloned post-process world frame by frame and hands
 * each frame to a subclass, keeping stored simulation states as resume points. ChangeRequest,
 * Restart and CurrentTimeChanged only record state and set the status. RunMainPostProcessLoop does
 * the work: in PendingStart it trims or clears the stored states, picks a start frame and poses
 * it, then in Started it advances frames, stores states and pushes results. OnStatusChange calls
 * OnPostProcessInterupt when a run goes back to PendingStart, and CurrentTimeChanged feeds the
 * playhead time that decides when partial results are pushed.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation;
using Entities.Helper;
using EntityMathematics;
using EntityTypes;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities.Animation.Layers.PostProcess
{
    /// <summary>
    /// Stores the simulation state at each one-second checkpoint so an edit resumes from the last
    /// valid checkpoint instead of frame zero.
    /// </summary>
    public abstract class BasePostProcessLocomotionLayer<RuntimeData> : BasePostProcessLayer where RuntimeData : BaseRuntimeData, new()
    {
        private const float CONTROL_POINT_DURATION = 1f;

        /// <summary>
        /// The source layer as a time action layer; it is null for any other layer type, and
        /// PlayLocomotionOnPostProcessWorld then does nothing.
        /// </summary>
        public readonly TimeActionInstanceLayer locomotionLayer;

        /// <summary>
        /// Playhead time at the last push; a partial push needs the playhead to have moved more
        /// than 0.01 s since then.
        /// </summary>
        private TimeLong _prevTimelineTime;

        /// <summary>
        /// Clip time of the last push; a partial push needs the run to be more than the update
        /// interval past it.
        /// </summary>
        private TimeLong _lastUpdateTimelineTime;

        /// <summary>
        /// Stopwatch ticks at the last push or start; a partial push needs at least
        /// Stopwatch.Frequency ticks, one second, to have passed.
        /// </summary>
        private long _lastUpdateSystemTime;

        /// <summary>
        /// When false, UpdateFirstControlPoint rebuilds the list down to checkpoint zero on every
        /// call and each run starts at clip time zero.
        /// </summary>
        protected bool _SupportControlPoint = true;

        /// <summary>
        /// Index i holds the state stored on reaching second i; index 0 comes from
        /// GetFirstControlPoint rather than from a run.
        /// </summary>
        private readonly List<RuntimeData> _controlPoints = new List<RuntimeData>();

        protected BasePostProcessLocomotionLayer(ILogger logger, IPostProcessable constraint, AnimationClip parentClip, BaseLayer sourceLocomotionLayer, RuntimeData runtimeData)
            : base(logger, constraint, parentClip, sourceLocomotionLayer)
        {
            this.locomotionLayer = sourceLocomotionLayer as TimeActionInstanceLayer;
            _controlPoints.Clear();
            _initialRuntimeData = runtimeData;
            // Builds checkpoint zero right away; if runtimeData is null the list stays empty and
            // the first loop pass goes idle.
            UpdateFirstControlPoint();
        }

        internal override BasePostProcessLayer.LayerPass layerPass
        {
            get
            {
                return BasePostProcessLayer.LayerPass.FIRST;
            }
        }

        public override bool RequirePlayback
        {
            get
            {
                // When false, the Started branch skips posing and checkpoint storage and runs
                // frames in batches.
                return _postProcessable.RequirePlayback;
            }
        }

        protected RuntimeData GetInitialRuntimeData()
        {
            return _initialRuntimeData;
        }

        public static RuntimeData NewRuntimeData()
        {
            return new RuntimeData();
        }

        /// <summary>
        /// Gives only the longest layer span; the start is taken from the checkpoints instead.
        /// </summary>
        protected override TimeLong CalculateDuration(out TimeLong start, out TimeLong end)
        {
            start = TimeLong.zero;
            end = TimeLong.zero;
            TimeLong result = TimeLong.zero;
            TimeLong maxEnd = TimeLong.zero;
            foreach (BaseLayer item in _sourceLayers)
            {
                if (!(item as TimeActionInstanceLayer).GetTimeTransformStartEnd(ref start, ref end))
                {
                    continue;
                }
                // Each layer adds its own span: a layer from 2 s to 8 s gives 6 s here and 8 s as
                // a candidate end.
                result = TimeLong.Max(result, end - start);
                maxEnd = TimeLong.Max(maxEnd, end);
            }
            // The loop uses this end, not the returned span, because frames are counted from clip
            // time zero up to it.
            end = maxEnd;
            return result;
        }

        private RuntimeData _initialRuntimeData;

        private RuntimeData _trimmedRuntimeData;

        /// <summary>
        /// When false, a run starts at frame zero with the initial data even if later checkpoints
        /// are stored.
        /// </summary>
        protected abstract bool canStartPostProcessFromControlPoint { get; }

        public void SetInitialRuntimeData(RuntimeData data)
        {
            this._initialRuntimeData = data;
        }

        /// <summary>
        /// Called on reaching each new second and at completion; the returned state is appended as
        /// the next checkpoint.
        /// </summary>
        protected abstract RuntimeData StoreSimulationState(TimeLong actionTime);
        protected abstract void OnStartPostProcess(int startFrame, int totalFrames, TimeLong clipTime, BaseRuntimeData runtimeData);
        protected abstract void OnPostProcessFrame(int currentFrame, TimeLong clipTime, TimeFrameRate postProcessRate);
        protected abstract void OnEndPostProcess(bool isCompleted);
        protected abstract void OnPostProcessInterupt();

        /// <summary>
        /// Uses the trimmed state only if its local time matches the earliest layer start;
        /// otherwise it drops it and falls back to the initial data.
        /// </summary>
        private RuntimeData GetFirstControlPoint()
        {
            Time start = Time.zero;
            Time end = Time.zero;
            Time min = Time.maxValue;
            foreach (BaseLayer item in _sourceLayers)
            {
                if (!(item as TimeActionInstanceLayer).GetTimeTransformStartEnd(ref start, ref end))
                {
                    continue;
                }
                // The maxValue sentinel makes the first reporting layer's start count as is;
                // layers starting at 3 s and 1 s give 1 s.
                min = min != Time.maxValue ? TimeHelper.Min(min, start) : start;
            }
            if (_trimmedRuntimeData != null && min == _trimmedRuntimeData.localTime)
            {
                return _trimmedRuntimeData;
            }
            // Dropped so a trimmed state whose time no longer matches the layers is not reused
            // later.
            _trimmedRuntimeData = default(RuntimeData);
            return _initialRuntimeData;
        }

        private bool UpdateFirstControlPoint()
        {
            // Returns true only when the list was replaced, which callers treat as a full restart.
            RuntimeData firstControlPoint = GetFirstControlPoint();
            // Checkpoint zero is reset when it is missing, or every time if checkpoints are turned
            // off.
            if ((_controlPoints.Count == 0 || _controlPoints[0] == null || !_SupportControlPoint) && firstControlPoint != null)
            {
                _controlPoints.Clear();
                _controlPoints.Add(firstControlPoint);
                return true;
            }
            return false;
        }

        public override bool ChangeRequest(TimeRangeLong changeTimeRange, bool inClipSpace = false)
        {
            if (UpdateFirstControlPoint())
            {
                // A new checkpoint zero invalidates every stored state, so the range is not
                // needed.
                SetStatus(ProcessStatus.PendingStart);
                return true;
            }
            if (inClipSpace)
            {
                // Converts the range in place to action time so it compares with checkpoint
                // seconds.
                locomotionLayer.ToActionTime(ref changeTimeRange);
            }
            // Checkpoint i covers second i, so this is the end of the stored range: three
            // checkpoints end at 3 s.
            Time time = new Time(_controlPoints.Count * 1f);
            // A change that starts before the stored end, or runs past it, invalidates stored
            // states.
            if (changeTimeRange.end > (double)(float)time || changeTimeRange.start < (double)(float)time)
            {
                // Merged rather than replaced so the loop later trims from the earliest change
                // among several requests.
                MergePendingChangeRange(changeTimeRange);
                SetStatus(ProcessStatus.PendingStart);
                return true;
            }
            return false;
        }

        private TimeLong _timelineTime = TimeLong.zero;

        private bool _isPlaying;

        public override void CurrentTimeChanged(TimeLong currentTime, bool isPlaying)
        {
            // Stored for the push throttle in the Started branch.
            this._timelineTime = currentTime;
            this._isPlaying = isPlaying;
            UpdateFirstControlPoint();
        }

        public override void Restart()
        {
            // Makes the next PendingStart pass clear every checkpoint instead of trimming by
            // range.
            isPendingRestart = true;
            SetStatus(ProcessStatus.PendingStart);
        }

        protected virtual void UpdatePostProcessWorld()
        {
        }

        public override bool RunMainPostProcessLoop()
        {
            if (status == ProcessStatus.Idling)
            {
                return false;
            }
            if (status == ProcessStatus.PendingStart)
            {
                UpdatePostProcessWorld();
                // A restart takes precedence, and any stored change range is left in place for a
                // later pass.
                if (isPendingRestart)
                {
                    _controlPoints.Clear();
                    isPendingRestart = false;
                }
                else if (TryGetAndClearPendingChangeRange(out var animationRange))
                {
                    // A change starting at 2.7 s removes checkpoints 2 onward; checkpoint 0 is
                    // never removed.
                    int firstChangedControlPoint = (int)Math.Floor(animationRange.start.GetSeconds() / 1f);
                    // A change at 0.4 s floors to 0 and is raised to 1, so checkpoint zero is
                    // kept.
                    firstChangedControlPoint = Math.Max(1, firstChangedControlPoint);
                    if (firstChangedControlPoint < _controlPoints.Count)
                    {
                        _controlPoints.RemoveRange(firstChangedControlPoint, _controlPoints.Count - firstChangedControlPoint);
                    }
                }
                // Refills checkpoint zero if the clear above emptied the list.
                UpdateFirstControlPoint();
                if (_controlPoints.Count == 0 || _controlPoints[0] == null)
                {
                    // No initial data means there is no state to resume from.
                    SetStatus(ProcessStatus.Idling);
                    return false;
                }
                // Resumes at the last kept checkpoint: three checkpoints give a start of 2 s.
                TimeLong start = _SupportControlPoint ? new TimeLong(1f * (float)(_controlPoints.Count - 1)) : TimeLong.zero;
                // Only the end is used; frames run from clip time zero to it.
                CalculateDuration(out var _, out var end);
                if (start >= end)
                {
                    // Everything up to the end is already covered: nine checkpoints give a start
                    // of 8 s, and an end of 8 s stops here.
                    SetStatus(ProcessStatus.Idling);
                    return false;
                }
                // Frames are counted from zero at the process rate, so an end of 8 s at 100 fps
                // gives 800.
                int frameCount = end.GetFrame(postProcessRate.rate);
                totalFrames = frameCount;
                // A start of 2 s at 100 fps resumes at frame 200.
                currentFrame = (canStartPostProcessFromControlPoint ? start.GetFrame(postProcessRate.rate) : 0);
                // Clamped so that even a start past the end runs at least one frame.
                currentFrame = Math.Min(currentFrame, totalFrames - 1);
                TimeLong clipTime = new TimeLong(currentFrame, postProcessRate.rate);
                // The start frame is posed before OnStartPostProcess so the subclass sees that
                // pose.
                PlayLocomotionOnPostProcessWorld(clipTime);
                // The resumed state must match the start frame chosen above, so both use the same
                // flag.
                BaseRuntimeData runtimeData = canStartPostProcessFromControlPoint ? _controlPoints[^1] : GetInitialRuntimeData();
                OnStartPostProcess(currentFrame, frameCount, clipTime, runtimeData);
                SetStatus(ProcessStatus.Started);
                // Set one second back so the playhead counts as moved for the first push check.
                _prevTimelineTime = _timelineTime - (float)new Time(1);
                _lastUpdateTimelineTime = start - (float)new Time(1);
                _lastUpdateSystemTime = Stopwatch.GetTimestamp();
                _frameTimeTracker.Reset();
            }
            else if (status == ProcessStatus.Started)
            {
                // Frame time at the process rate: frame 250 at 100 fps is 2.5 s.
                TimeLong timelinePostProcessTime = new TimeLong(currentFrame, postProcessRate.rate);
                locomotionLayer.ToClipTime(timelinePostProcessTime, out var clipTime);
                // The locomotion layer's clip time is used for posing and for the push checks.
                if (RequirePlayback)
                {
                    PlayLocomotionOnPostProcessWorld(clipTime);
                    OnPostProcessFrame(currentFrame, timelinePostProcessTime, postProcessRate);
                    currentFrame++;
                }
                else
                {
                    // Without playback, up to 100 frames run per call so that long clips finish in
                    // fewer calls.
                    for (int remainingFrames = 100; currentFrame < totalFrames && remainingFrames > 0; remainingFrames--)
                    {
                        OnPostProcessFrame(currentFrame, new TimeLong(currentFrame, postProcessRate.rate), postProcessRate);
                        currentFrame++;
                    }
                }
                // Taken from the time before the batch: 3 s gives index 3, which is appended when
                // three checkpoints exist.
                int controlPointIndex = (int)Math.Floor(timelinePostProcessTime.GetSeconds() / 1f);
                bool isCompleted = currentFrame >= totalFrames;
                // Adds a checkpoint when a new second is reached and again at the end of the run.
                if (RequirePlayback && (isCompleted || controlPointIndex >= _controlPoints.Count))
                {
                    RuntimeData item = StoreSimulationState(timelinePostProcessTime);
                    _controlPoints.Add(item);
                }
                // Partial output is pushed only if the run is well ahead of the playhead, the
                // timeline has moved, and at least one second of wall time has passed.
                float updateInterval = ((!_isPlaying) ? 0.5f : 3f);
                if (isCompleted || (timelinePostProcessTime > 1.0 && clipTime.GetSeconds() - _timelineTime.GetSeconds() > updateInterval && clipTime.GetSeconds() - _lastUpdateTimelineTime.GetSeconds() > updateInterval && _lastUpdateTimelineTime < _timelineTime && Stopwatch.GetTimestamp() - _lastUpdateSystemTime > Stopwatch.Frequency && Mathf.Abs(_prevTimelineTime.GetSeconds() - _timelineTime.GetSeconds()) > 0.01f))
                {
                    // Receives false for a partial push and true only once the last frame is done.
                    OnEndPostProcess(isCompleted);
                    _prevTimelineTime = _timelineTime;
                    _lastUpdateTimelineTime = clipTime;
                    if (isCompleted)
                    {
                        // Only completion goes idle; a partial push keeps the run going.
                        SetStatus(ProcessStatus.Idling);
                    }
                }
            }
            return true;
        }

        internal void PlayLocomotionOnPostProcessWorld(TimeLong clipTime)
        {
            if (locomotionLayer == null)
            {
                return;
            }
            TimeLong actionTime = locomotionLayer.ToActionTime(clipTime);
            // The locomotion action is sampled in seconds of its own time, not clip time.
            Time time = new Time(actionTime.GetSeconds());
            foreach (AnimatableReference animatable in animatables)
            {
                // Locks the action so curves cannot be edited while they are being sampled.
                lock (locomotionLayer.timeAction)
                {
                    // Curves replace each animatable's values, and the lock is taken and released
                    // per animatable.
                    locomotionLayer.timeAction.PlayCurvesPass(time, BlendMethod.replace, animatable);
                }
            }
            var timeAction = locomotionLayer.timeAction;
            BaseAnimatableReference[] references = animatables.ToArray();
            // Constraints run once over all animatables after the curves, with the postprocessable
            // passed along.
            timeAction.PlayConstraintsPass(references, time, BlendMethod.replace, true, _postProcessable);
        }

        internal override void OnStatusChange(ProcessStatus oldStatus, ProcessStatus newStatus)
        {
            // Any restart from an active run tells the subclass to drop its partial work.
            if ((oldStatus == ProcessStatus.PendingStart || oldStatus == ProcessStatus.Started) && newStatus == ProcessStatus.PendingStart)
            {
                // A move from Idling or NotReady to PendingStart does not call it, since no run
                // was active.
                OnPostProcessInterupt();
            }
        }

        /// <summary>
        /// Looks up the foot curves by label on the layer with the role shown; both come back null
        /// when that layer has no action.
        /// </summary>
        protected void GetFootLockTracks(ActorClip actorclip, out IAnimationCurve leftFootLock, out IAnimationCurve rightFootLock)
        {
            TimeActionInstanceLayer layerByRole = actorclip.GetLayerByRole(ActorClip.LayerRole.SmartsuitPro);
            CurveReference curveReference = layerByRole.curveShortcuts.Find((CurveReference x) => x.Label == "Left Foot");
            leftFootLock = layerByRole.timeAction?.GetFCurve(curveReference.FullPath);
            CurveReference curveReference2 = layerByRole.curveShortcuts.Find((CurveReference x) => x.Label == "Right Foot");
            rightFootLock = layerByRole.timeAction?.GetFCurve(curveReference2.FullPath);
        }
    }
}
