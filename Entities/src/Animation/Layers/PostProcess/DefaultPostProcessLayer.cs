/*
 * Runs an offline frame-by-frame pass over the parent clip and hands each sampled frame to a
 * subclass through the OnBegin, OnFrame and OnComplete hooks. RunMainPostProcessLoop is a small
 * state machine that expects repeated outside calls. On PendingStart it derives the frame count
 * from the clip's end time at the post-process rate, plays frame zero and moves to Started. Each
 * later call advances one frame, plays it and calls OnFrame, until the count is reached; then
 * OnComplete runs and the status becomes Idling. Restart puts the layer back into PendingStart.
 * AddOrReplaceFCurve lets subclasses write their results into the layer's time action.
 */
using EntityTypes;
using Entities.Components.Locomotion;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Helper;
using Serilog;

using Animatables = System.Collections.Generic.List<Entities.Animation.AnimatableReference>;

namespace Entities.Animation.Layers.PostProcess
{
    public abstract class DefaultPostProcessLayer : BasePostProcessLayer
    {
        protected NewtonComponent newtonComponent;
        protected BaseLayer sourceLayer;

        protected IPostProcessHandler _processHandler;

        protected int framesPerStep;

        public DefaultPostProcessLayer(ILogger logger, IPostProcessable postprocessable, AnimationClip parentClip, BaseLayer sourcelayer) : base(logger, postprocessable, parentClip, sourcelayer)
        {
            // Reads the first animatable, so the constructor needs a non-empty animatable list; an
            // empty list throws here.
            newtonComponent = ((Animatables)animatables)[0].target.component.entity.GetComponent<NewtonComponent>();
            sourceLayer = sourcelayer;
            action.name = sourcelayer.action.name;
            // The handler is optional; _processHandler stays null when the post-processable does
            // not implement IPostProcessHandler.
            if (postprocessable is IPostProcessHandler processHandler)
            {
                _processHandler = processHandler;
            }
        }

        internal override LayerPass layerPass => LayerPass.FIRST;

        public override bool ChangeRequest(TimeRangeLong changeTimeRange, bool inClipSpace = false)
        {
            return true;
        }

        public override void CurrentTimeChanged(TimeLong currentTime, bool isPlaying)
        {
        }

        public override void Restart()
        {
            SetStatus(ProcessStatus.PendingStart);
        }

        /// <summary>
        /// The duration spans the whole parent clip; e.g. a clip from 2 s to 7 s gives 5 s.
        /// </summary>
        protected override TimeLong CalculateDuration(out TimeLong start, out TimeLong end)
        {
            start = animationClip.GetStartTime();
            end = animationClip.GetEndTime();
            return end - start;
        }

        protected virtual void PlayTime(TimeLong time)
        {
            TimeLong currentTime = time;
            var animatables = ((Animatables)this.animatables).ToArray();
            BaseClip.PlaybackAnimationPassFlow(currentTime, animatables, animatablesCount, _sourceLayers, _postProcessable);
        }

        internal override void OnStatusChange(ProcessStatus oldStatus, ProcessStatus newStatus)
        {
        }

        public override bool RunMainPostProcessLoop()
        {
            if (status == ProcessStatus.NotReady) return false;
            if (status == ProcessStatus.PendingStart)
            {
                // Only the end time is used, so totalFrames counts frames from zero up to the clip
                // end; e.g. an end of 2 s at 30 fps gives 60 frames.
                CalculateDuration(out var _, out var end);
                totalFrames = end.GetFrame(postProcessRate.rate);
                currentFrame = 0;
                var curTime = TimeLong.zero;

                OnBegin(curTime);
                PlayTime(curTime);
                OnFrame(currentFrame, curTime);
                SetStatus(ProcessStatus.Started);
            }
            else if (status == ProcessStatus.Started)
            {
                // Frame zero was already emitted during PendingStart, so the first call in Started
                // produces frame 1.
                currentFrame += 1;
                var curTime = new TimeLong(currentFrame, postProcessRate.rate);

                // The frame equal to totalFrames is never played; with 60 frames, OnFrame sees
                // frames 0 through 59 and OnComplete gets the time of frame 60.
                if (currentFrame >= totalFrames)
                {
                    OnComplete(curTime);
                    SetStatus(ProcessStatus.Idling);
                    return false;
                }

                PlayTime(curTime);
                OnFrame(currentFrame, curTime);
            }

            // True asks for another call; false means the layer is not ready or has finished.
            return true;
        }

        protected void AddOrReplaceFCurve(string id, IAnimationCurve curve)
        {
            // Does nothing when the layer's action is not a TimeAction.
            if (!(action is TimeAction ta))
                return;

            var existing = ta.GetFCurve(id);
            if (existing != null)
            {
                // An existing curve is overwritten in place only when both curves are Vector3Curve
                // or both are FloatCurve; on a type mismatch the old curve stays and the new one
                // is dropped.
                if (existing is Vector3Curve && curve is Vector3Curve || existing is FloatCurve && curve is FloatCurve)
                {
                    existing.CopyFrom(curve);
                }
            }
            else
            {
                ta.AddFCurve(id, curve);
            }
        }

        public abstract void OnBegin(TimeLong time);

        public abstract void OnFrame(int frame, TimeLong time);

        public abstract void OnComplete(TimeLong time);
    }
}
