/*
 * Bakes the layers that come before a target layer in a clip by replaying them one frame per call
 * on copied entities and handing each frame to subclass hooks. RunMainPostProcessLoop is a small
 * state machine. A PendingStart call measures the source layers, sizes the frame count at
 * postProcessRate, poses frame zero and calls OnStartPostProcess. Each Started call poses one
 * frame and calls OnPostProcessFrame. After the last frame, OnEndPostProcess runs and the layer
 * goes Idling. ChangeRequest and Restart both return it to PendingStart, so any change rebakes
 * from the beginning, and the target layer stays switched off while a bake runs.
 */
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using EntityTypes;
using Serilog;
using System.Collections.Generic;

namespace Entities.Animation.Layers.PostProcess
{
    public abstract class BasePostProcessBakedClip : BasePostProcessLayer
    {
        private TimeLong prevTimelineTime;

        private TimeLong timelineTime = TimeLong.zero;

        private TimeLong processingStartTime = TimeLong.zero;

        /// <summary>
        /// The subclass hooks run in this order: once at setup, once per frame with currentFrame
        /// from 0 to totalFrames - 1, then once at completion with isCompleted true.
        /// </summary>
        protected abstract void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time);
        protected abstract void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate);
        protected abstract void OnEndPostProcess(bool isCompleted);

        /// <summary>
        /// The base constructor receives only the clip's layers that come before bakedTargetLayer.
        /// If bakedTargetLayer is not a BakedTimeActionInstanceLayer, the property stays null and
        /// no target is toggled.
        /// </summary>
        public BasePostProcessBakedClip(ILogger logger, AnimationClip parentClip, BaseLayer bakedTargetLayer, TimeLong timelineTime)
            : base(logger, parentClip, GetSourceLayers(parentClip, bakedTargetLayer))
        {
            this.bakedTargetLayer = bakedTargetLayer as BakedTimeActionInstanceLayer;
        }

        /// <summary>
        /// Collects the clip's layers in order, up to but not including bakedTargetLayer, matched
        /// by reference. With layers [A, B, T, C] and target T the result is [A, B]. If T is first
        /// the array is empty, and if T is absent every layer is returned.
        /// </summary>
        private static BaseLayer[] GetSourceLayers(AnimationClip animClip, BaseLayer bakedTargetLayer)
        {
            List<BaseLayer> sourceLayers = new List<BaseLayer>();
            for (int i = 0, count = animClip.layers.Count; i < count; i++)
            {
                if (ReferenceEquals(animClip.layers[i], bakedTargetLayer))
                {
                    break;
                }
                sourceLayers.Add(animClip.layers[i]);
            }
            return sourceLayers.ToArray();
        }

        public override string FriendlyName
        {
            get
            {
                return string.Format("Baked Layer for {0} layers", _sourceLayers.Count);
            }
        }

        internal override BasePostProcessLayer.LayerPass layerPass
        {
            get
            {
                return BasePostProcessLayer.LayerPass.SECOND;
            }
        }

        /// <summary>
        /// Entity of the first entry in animatables, which CloneWorld fills with copies, so this
        /// reads the post-process copy rather than the live entity; null when nothing was copied.
        /// </summary>
        protected HumanoidComponent postHumanoid
        {
            get
            {
                if (animatables.Count <= 0)
                {
                    return null;
                }
                return animatables[0].target.component.entity.GetComponent<HumanoidComponent>();
            }
        }

        public BakedTimeActionInstanceLayer bakedTargetLayer { get; protected set; }

        /// <summary>
        /// Component of the first entry in animatables, that is, the copied one; null when the list
        /// is empty.
        /// </summary>
        protected AnimatableComponent postAnimatable
        {
            get
            {
                if (animatables.Count <= 0)
                {
                    return null;
                }
                return animatables[0].target.component;
            }
        }

        /// <summary>
        /// Ignores the range and the flag: any change restarts the whole bake, and the method
        /// always returns true.
        /// </summary>
        public override bool ChangeRequest(TimeRangeLong changeTimeRange, bool inClipSpace = false)
        {
            SetStatus(ProcessStatus.PendingStart);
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
        /// Start is the earliest start among layers that report a range; duration runs from that
        /// start to the latest end among them. A layer ending at 8 s after starting at 2 s gives 6 s.
        /// </summary>
        protected override TimeLong CalculateDuration(out TimeLong start, out TimeLong end)
        {
            start = TimeLong.zero;
            end = TimeLong.zero;
            TimeLong earliestStart = TimeLong.zero;
            TimeLong duration = TimeLong.zero;
            TimeLong latestEnd = TimeLong.zero;
            foreach (BaseLayer layer in _sourceLayers)
            {
                // Layers that report no range are skipped; the base constructor only admits
                // TimeActionInstanceLayer sources, so the cast is expected to succeed.
                if (!(layer as TimeActionInstanceLayer).GetTimeTransformStartEnd(ref start, ref end))
                {
                    continue;
                }
                // While duration is still zero, the current layer's bounds seed both values
                // instead of being compared with the zero initial values, so a range starting at 2
                // s is not pulled back to 0.
                latestEnd = duration == TimeLong.zero ? end : TimeLong.Max(latestEnd, end);
                earliestStart = duration == TimeLong.zero ? start : TimeLong.Min(earliestStart, start);
                duration = latestEnd - earliestStart;
            }
            start = earliestStart;
            return duration;
        }

        private void UpdatePostProcessWorld()
        {
        }

        public override bool RunMainPostProcessLoop()
        {
            // A false return tells the caller no work was done; every other path returns true,
            // including the setup call.
            if (status == ProcessStatus.Idling)
            {
                return false;
            }
            if (status == ProcessStatus.PendingStart)
            {
                UpdatePostProcessWorld();
                TimeLong duration = CalculateDuration(out processingStartTime, out _);
                // A zero or negative span, such as when no source layer reports a range, ends here
                // without calling any hook.
                if (TimeLong.zero >= duration)
                {
                    SetStatus(ProcessStatus.Idling);
                    return false;
                }
                // frameCount is the number of postProcessRate steps in the span. The setup call
                // poses frame zero, but the per-frame hook first sees frame zero on the next call.
                int frameCount = duration.GetFrame(postProcessRate.rate);
                totalFrames = frameCount;
                currentFrame = 0;
                TimeLong startTime = processingStartTime + new TimeLong(currentFrame, postProcessRate.rate);
                if (bakedTargetLayer != null)
                {
                    // Stays inactive until the final frame re-enables it below.
                    bakedTargetLayer.isLayerActive = false;
                }
                BaseClip.PlaybackAnimationPassFlow(startTime, animatables.ToArray(), animatablesCount, _sourceLayers, null);
                OnStartPostProcess(currentFrame, frameCount, startTime);
                SetStatus(ProcessStatus.Started);
                // Clears any queued change range, since this bake starts from the beginning.
                SetPendingChangeRange(null);
                prevTimelineTime = timelineTime - (float)new Time(1);
                _frameTimeTracker.Reset();
            }
            else if (status == ProcessStatus.Started)
            {
                // Frame n sits n steps of postProcessRate after processingStartTime, so frames
                // stay on a fixed grid however long each call takes.
                TimeLong frameTime = processingStartTime + new TimeLong(currentFrame, postProcessRate.rate);
                BaseClip.PlaybackAnimationPassFlow(frameTime, animatables.ToArray(), animatablesCount, _sourceLayers, null);
                OnPostProcessFrame(currentFrame, frameTime, postProcessRate);
                currentFrame++;
                // With totalFrames 3, the Started calls handle frames 0, 1 and 2, and the third of
                // them completes the bake.
                bool isCompleted = currentFrame >= totalFrames;
                if (isCompleted)
                {
                    OnEndPostProcess(isCompleted);
                    prevTimelineTime = timelineTime;
                    if (bakedTargetLayer != null)
                    {
                        bakedTargetLayer.isLayerActive = true;
                    }
                    SetStatus(ProcessStatus.Idling);
                }
            }
            return true;
        }
    }
}
