/*
 * Shared base for layers that recompute animation apart from the live scene: it copies the
 * entities touched by its source layers into a separate World and keeps an animatables list that
 * points at those copies. Derived classes do the work in RunMainPostProcessLoop and report it
 * through status, currentFrame and totalFrames. The constructors check that each source layer
 * belongs to the clip and is a TimeActionInstanceLayer, and that the clip has a Newton main
 * target; on failure they log and leave status NotReady with no world copied. They also hook
 * Restart to the clip's onChangeRequested event, which ClearClipReferences undoes, and a lock
 * guards the pending change range.
 */
using Entities.Animation.Actions;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntityTypes;
using Serilog;
using System;
using System.Collections.Generic;

namespace Entities.Animation.Layers.PostProcess
{
    public abstract class BasePostProcessLayer : TimeActionInstanceLayer
    {
        protected readonly ILogger logger;

        internal readonly IPostProcessable _postProcessable;

        internal abstract LayerPass layerPass { get; }

        protected World postWorld { get; set; }

        internal enum LayerPass
        {
            FIRST,
            SECOND
        }

        /// <summary>
        /// Ready and Failed share values with Idling and NotReady, so a comparison against either
        /// name matches the same state.
        /// </summary>
        public enum ProcessStatus
        {
            Idling,
            PendingStart,
            Started,
            NotReady,

            // Other names callers use: a layer that has finished processing is idle (ready), and
            // one that could not be set up stays NotReady (failed).
            Ready = Idling,
            Failed = NotReady
        }

        protected ProcessStatus status { get; private set; }

        /// <summary>
        /// OnStatusChange runs before the field is written, so the hook sees the old value both in
        /// its parameter and in status. The constructors assign status directly and do not raise
        /// it.
        /// </summary>
        protected void SetStatus(ProcessStatus newStatus)
        {
            OnStatusChange(status, newStatus);
            this.status = newStatus;
        }

        protected bool isPendingRestart { get; set; }

        private TimeRangeLong pendingChangeRange { get; set; }

        protected readonly object pendingChangeRangeLock = new object();

        /// <summary>
        /// A null argument clears the stored range. Otherwise the given range replaces the stored
        /// one: a new instance is built the first time, and Set writes into it after that.
        /// </summary>
        protected void SetPendingChangeRange(TimeRangeLong animationRange)
        {
            lock (pendingChangeRangeLock)
            {
                if (animationRange == (TimeRangeLong)null)
                {
                    pendingChangeRange = null;
                    return;
                }
                if (pendingChangeRange == (TimeRangeLong)null)
                {
                    pendingChangeRange = new TimeRangeLong((ITimeRange)animationRange);
                    return;
                }
                pendingChangeRange.Set(animationRange);
            }
        }

        /// <summary>
        /// Unlike SetPendingChangeRange, a null argument is ignored, and a non-null range is merged
        /// with any stored range rather than replacing it.
        /// </summary>
        protected void MergePendingChangeRange(TimeRangeLong animationRange)
        {
            if (animationRange == (TimeRangeLong)null)
                return;
            lock (pendingChangeRangeLock)
            {
                if (pendingChangeRange == (TimeRangeLong)null)
                {
                    pendingChangeRange = new TimeRangeLong((ITimeRange)animationRange);
                    return;
                }
                pendingChangeRange.Merge((ITimeRange)animationRange);
            }
        }

        /// <summary>
        /// Takes a clone and clears the stored range under the same lock the writers use, so a
        /// range set or merged concurrently lands either in this result or in the stored range for
        /// the next call.
        /// </summary>
        protected bool TryGetAndClearPendingChangeRange(out TimeRangeLong animationRange)
        {
            animationRange = null;
            lock (pendingChangeRangeLock)
            {
                if (pendingChangeRange != (TimeRangeLong)null)
                {
                    animationRange = pendingChangeRange.Clone();
                    pendingChangeRange = null;
                }
            }
            return animationRange != (TimeRangeLong)null;
        }

        public int currentFrame { get; protected set; }

        public int totalFrames { get; protected set; }

        /// <summary>
        /// A zero totalFrames divides by 1 instead; with 150 of 600 frames done it returns 0.25.
        /// </summary>
        public float GetProgressFraction()
        {
            return (float)currentFrame / (float)(totalFrames > 0 ? totalFrames : 1);
        }

        public ProcessStatus GetStatus()
        {
            return status;
        }

        public abstract void CurrentTimeChanged(TimeLong currentTime, bool isPlaying);
        public abstract void Restart();
        public abstract bool ChangeRequest(TimeRangeLong changeTimeRange, bool inClipSpace = false);
        protected abstract TimeLong CalculateDuration(out TimeLong start, out TimeLong end);
        public abstract bool RunMainPostProcessLoop();
        internal abstract void OnStatusChange(ProcessStatus oldStatus, ProcessStatus newStatus);

        /// <summary>
        /// Defaults to 100 frames per second; derived classes size their frame counts and frame
        /// times from it.
        /// </summary>
        protected TimeFrameRate postProcessRate { get; set; } = new TimeFrameRate(TimeFrameRateMode.FPS, 100.0);

        public virtual bool RequirePlayback { get; } = true;

        /// <summary>
        /// Debug summary: main target name or "Empty", curve count or 0, duration in seconds (0
        /// unless the action is a TimeAction), then frame timing and the rate.
        /// </summary>
        public override string ToString()
        {
            TimeAction timeAction = action as TimeAction;
            float duration = timeAction == null ? 0f : timeAction.dataRange.duration.GetSeconds();
            return string.Format("Main target: {0} Curves: {1}, duration: {2}\n {3}\n {4}",
                mainTarget?.component?.FriendlyName ?? "Empty",
                action?.curveCount ?? 0,
                duration,
                _frameTimeTracker.ToString(),
                postProcessRate.ToString());
        }

        public AnimationClip animationClip { get; set; }

        internal readonly List<BaseLayer> _sourceLayers = new List<BaseLayer>();

        internal NewtonComponent characterClipMainTargetNewton
        {
            get
            {
                animationClip.TryGetMainTargetEntityComponent<NewtonComponent>(out var component);
                return component;
            }
        }

        /// <summary>
        /// Holds one entry per source layer, counting how many consecutive entries of animatables
        /// came from it. Counts [2, 1] mean the first two animatables belong to layer 0 and the
        /// third to layer 1.
        /// </summary>
        internal int[] animatablesCount { get; private set; }

        /// <summary>
        /// Leaves status at its default, Idling, with no source layers and no copied world.
        /// </summary>
        public BasePostProcessLayer(ILogger logger)
            : base("PostProcess Layer")
        {
            this.logger = logger;
        }

        /// <summary>
        /// With includeAllLayers, every clip layer becomes a source, though only sourcelayer is
        /// checked; otherwise sourcelayer is the only source. An IPostProcessable whose
        /// DoProcessing is false makes the layer start Idling instead of PendingStart.
        /// </summary>
        public BasePostProcessLayer(ILogger logger, IPostProcessable postprocessable, AnimationClip parentClip, BaseLayer sourcelayer, bool includeAllLayers = false)
            : base("PostProcessLayer")
        {
            this.logger = logger;
            status = ProcessStatus.NotReady;
            animationClip = parentClip;
            animationClip.onChangeRequested += Restart;
            _postProcessable = postprocessable;
            if (!animationClip.layers.Contains(sourcelayer) || !(sourcelayer is TimeActionInstanceLayer))
            {
                logger.Warning("[PostProcessLayer] parent clip has no source layer: " + sourcelayer.FriendlyName);
                return;
            }
            if (!animationClip.TryGetMainTargetEntityComponent(out NewtonComponent component))
            {
                logger.Warning("[PostProcessLayer] parent clip has no newton actor");
                return;
            }
            _sourceLayers.Clear();
            if (includeAllLayers)
            {
                _sourceLayers.AddRange(parentClip.layers);
            }
            else
            {
                _sourceLayers.Add(sourcelayer);
            }
            CloneWorld();
            if (postprocessable == null || postprocessable.DoProcessing)
            {
                status = ProcessStatus.PendingStart;
            }
            else
            {
                status = ProcessStatus.Idling;
            }
        }

        /// <summary>
        /// Any invalid entry stops the loop and returns with status NotReady, keeping the layers
        /// added before it and copying nothing. An empty array skips the checks and reaches
        /// PendingStart after a warning from CloneWorld.
        /// </summary>
        public BasePostProcessLayer(ILogger logger, AnimationClip parentClip, BaseLayer[] layers)
            : base("PostProcessLayer")
        {
            this.logger = logger;
            status = ProcessStatus.NotReady;
            animationClip = parentClip;
            animationClip.onChangeRequested += Restart;
            _sourceLayers.Clear();
            foreach (BaseLayer baseLayer in layers)
            {
                if (!animationClip.layers.Contains(baseLayer) || !(baseLayer is TimeActionInstanceLayer))
                {
                    logger.Warning("[PostProcessLayer] parent clip has no source layer: " + baseLayer.FriendlyName);
                    return;
                }
                if (!animationClip.TryGetMainTargetEntityComponent(out NewtonComponent component))
                {
                    logger.Warning("[PostProcessLayer] parent clip has no newton actor");
                    return;
                }
                _sourceLayers.Add(baseLayer);
            }
            CloneWorld();
            status = ProcessStatus.PendingStart;
        }

        /// <summary>
        /// Unsubscribes the restart handler before dropping the clip, so the clip's event no longer
        /// references this layer.
        /// </summary>
        public void ClearClipReferences()
        {
            if (animationClip != null)
            {
                animationClip.onChangeRequested -= Restart;
            }
            animationClip = null;
        }

        internal readonly OperationTimeTracker _frameTimeTracker = new OperationTimeTracker("frame processing");

        /// <summary>
        /// Handler form used for the onChangeRequested subscription; it logs the sender and
        /// forwards to the abstract Restart.
        /// </summary>
        public void Restart(object sender, EventArgs e)
        {
            logger.Debug("Restart requested by " + sender.ToString() + e?.ToString());
            Restart();
        }

        /// <summary>
        /// Builds postWorld and rebuilds animatables in source-layer order. An entity shared by
        /// several layers is copied only once, because the guid lookup finds the earlier copy among
        /// the world's root entities. References with no component are skipped and not counted.
        /// </summary>
        private void CloneWorld()
        {
            if (_sourceLayers.Count == 0)
            {
                logger.Warning("post process layer failed to clone the world, no source layers found!");
                return;
            }
            postWorld = new World();
            animatables.Clear();
            animatablesCount = new int[_sourceLayers.Count];
            var msgpackSerializer = new MessagePackDataSerializer();
            for (int layerSourceIndex = 0; layerSourceIndex < _sourceLayers.Count; layerSourceIndex++)
            {
                BaseLayer baselayer = _sourceLayers[layerSourceIndex];
                int count = 0;
                foreach (AnimatableReference animatableReference in baselayer.animatables)
                {
                    var component = animatableReference.target.component;
                    if (component != null)
                    {
                        Entity entity = postWorld.RootEntities.Find((Entity e) => e.guid == component.entity.guid);
                        if (entity == null)
                        {
                            // A MessagePack serialize-then-deserialize round trip produces a
                            // separate entity object for the post world.
                            entity = msgpackSerializer.Deserialize<Entity>(msgpackSerializer.Serialize(component.entity));
                            postWorld.Add(entity);
                            entity.OnDeserialize();
                        }
                        var key = animatableReference.GetKey();
                        // Keeps the original key but points at the copy's AnimatableComponent, so
                        // posing through animatables moves the copies, not the live entities.
                        var value = new AnimatableReference(key, entity.GetComponentWithInterface<AnimatableComponent>());
                        animatables.Add(value);
                        count++;
                    }
                }
                animatablesCount[layerSourceIndex] = count;
            }
            postWorld.OnDeserialize();
        }
    }
}
