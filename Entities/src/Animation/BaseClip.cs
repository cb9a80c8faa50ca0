/*
 * Holds an animation clip as an ordered list of layers that share one main target, plus a play
 * range and metadata taken from the target's entity. Layer edits go through AddLayer, InsertLayer,
 * RemoveAt and Remove. Each of these can append forward and undo commands to bundles the caller
 * supplies, as alternating path-string and argument-array entries. After MessagePack loading,
 * Deserialize and ResolveDependencies rebuild the layer and target links from the world, and
 * Deserialize then pushes the main target into every layer. Playback gathers each layer's
 * animatable references into one flat array with per-layer counts and runs ordered passes over
 * that array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityTypes;
using Entities.Abstractions.Generics;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using Entities.Synchronization;
using MessagePack;
using Serilog;
using TimeRange = Entities.Helper.TimeRange;

namespace Entities.Animation
{
    /// <summary>
    /// An animation represents keyframe data.
    /// </summary>
    [MessagePackObject]
    [Union(0, typeof(LiveActorClip))]
    [Union(1, typeof(MotionClip))]
    [Union(2, typeof(CharacterClip))]
    [Union(3, typeof(ActorClip))]
    public abstract class BaseClip : SceneElement, IClip, IDisposable, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// Key under which SetMainTarget is registered through its Syncable attribute.
        /// </summary>
        public const string SET_MAIN_TARGET_ENTITY = "BaseClip_SetMainTargetEntity";
        /// <summary>
        /// Raised by RaiseChangeRequested, which MainTargetOnValueChange calls after copying a new
        /// main target into the layers.
        /// </summary>
        public event EventHandler onChangeRequested;

        [IgnoreMember] protected readonly ILogger Logger;

        [IgnoreMember] public bool isRecording { get; internal set; }

        [IgnoreMember] public string Name => name;
        [IgnoreMember] public Guid Guid => guid;

        public EventList<BaseLayer> GetLayers()
        {
            return layers;
        }

        /// <summary>
        /// Setter-only member for data stored under the older playrange key. It converts start and
        /// end to seconds and builds a new TimeRangeLong, replacing _playRange rather than copying
        /// into it.
        /// </summary>
        [Key("playrange")]
        public TimeRange playRangeLegacy
        {
            set => _playRange = new TimeRangeLong(new TimeLong(value.start.GetSeconds()), new TimeLong(value.end.GetSeconds()));
        }
        
        /// <summary>
        /// Backing store for the play range; GetStartTime, GetEndTime and GetDuration read it
        /// directly.
        /// </summary>
        [Key("playrangeLong")] private TimeRangeLong _playRange = new TimeRangeLong();

        [IgnoreMember]
        [ExposedProperty("Play Range", customSetter = nameof(SetPlayRange))]
        public TimeRangeLong playRange
        {
            get => _playRange;
            // Copies the values into the existing _playRange instance, so code holding the object
            // returned by the getter sees the change.
            set => _playRange.Set(value);
        }

        /// <summary>
        /// Custom setter for the exposed Play Range property. It takes object so that both the
        /// long-based range and the older TimeRange form can be applied. Anything else, including
        /// null, throws ArgumentException.
        /// </summary>
        public void SetPlayRange(object newPlayRange)
        {
            if (newPlayRange is TimeRangeLong tr)
            {
                _playRange.Set(tr);
                return;
            }
            
            if (newPlayRange is TimeRange trOld)
            {
                _playRange.Set(trOld);
                return;
            }

            throw new ArgumentException("SetPlayRange received a unsupported value type");
        }

        [Key("targetReferenceMetaData")]
        public TakeMetaData targetReferenceMetaData { get; private set; }

        /// <summary>
        /// Layer order matters: playback walks the layers front to back, and the undo commands
        /// built below address layers by index.
        /// </summary>
        [Key("layers")]
        [ExposedPropertyList("Layers",true,true,false, typeof(TimeActionInstanceLayer), null, "GetFriendlyName") ]
        internal readonly EventList<BaseLayer> layers = new EventList<BaseLayer>();

        /// <summary>
        /// Shared target of the clip. Its onValueChange is hooked in the constructor, so each
        /// reported change is copied into all layers.
        /// </summary>
        [Key("clipMainTarget")]
        [ExposedProperty("Main Target")]
        public ComponentReference<AnimatableComponent> mainTarget { get; private set; } 
            = new ComponentReference<AnimatableComponent>();

        /// <summary>
        /// Each new clip gets a fresh guid and starts listening to mainTarget changes; Dispose
        /// removes that listener.
        /// </summary>
        public BaseClip()
        {
            Logger = Abstractions.Helper.Logger.GetLogger<BaseClip>();
            guid = GuidFactory.GenerateUniqueGuid();
            mainTarget.onValueChange += MainTargetOnValueChange;
        }

        public virtual void Dispose()
        {            
            mainTarget.onValueChange -= MainTargetOnValueChange;
        }

        /// <summary>
        /// Resolves the main target and each layer against the world. Unlike Deserialize, it
        /// neither drops layers nor pushes the target into them.
        /// </summary>
        public virtual void ResolveDependencies(IWorldOfEntities world)
        {
            mainTarget.Deserialize(world);
            foreach (BaseLayer layer in layers)
            {
                layer.ResolveDependencies(world);
            }
        }

        /// <summary>
        /// Layers whose Deserialize throws ArgumentException are logged and dropped, while other
        /// exception types propagate. Removal waits for a second loop so the list is not changed
        /// while it is being enumerated.
        /// </summary>
        public virtual void Deserialize(IWorldOfEntities world)
        {
            List<BaseLayer> layersToRemove = new List<BaseLayer>();
            // Deserialize actions properly and remove currupted layers
            foreach (var layer in layers)
            {
                try
                {
                    layer.Deserialize(world);
                }
                catch (ArgumentException e)
                {
                    Logger.Error(e, "[{ClipName}] Corrupted data in {Layer}, the layer will be removed!", name, layer);
                    layersToRemove.Add(layer);
                }
            }

            if(layersToRemove.Count > 0)
            {
                foreach (var layerToRemove in layersToRemove)
                {
                    layers.Remove(layerToRemove);
                }
            }

            mainTarget.onValueChange -= MainTargetOnValueChange; // Don't propage the event when deserializing
            mainTarget.Deserialize(world);
            mainTarget.onValueChange += MainTargetOnValueChange;
            
            MainTargetOnValueChange(this, mainTarget.component); // Force setting all layers main targets
        }

        internal virtual void OnClipEnter()
        {
        }

        internal virtual void OnClipLeave()
        {
        }
        
        /// <summary>
        /// Synchronized under the SET_MAIN_TARGET_ENTITY key. When mainTarget raises its change
        /// event for this assignment, every layer receives the new target.
        /// </summary>
        [Syncable(SET_MAIN_TARGET_ENTITY)]
        public void SetMainTarget(AnimatableComponent target)
        {
            mainTarget.component = target;
        }

        public virtual bool HasValidMainTarget()
        {
            return mainTarget.IsValid;
        }

        /// <summary>
        /// Wraps a live action in a new reference layer aimed at the given target, then adds it
        /// through AddLayer. AddLayer may replace that target with the clip's own.
        /// </summary>
        public LiveTimeActionReferenceLayer AddLiveLayerWithAction(BaseLiveAction action, AnimatableComponent target)
        {
            LiveTimeActionReferenceLayer reference = new LiveTimeActionReferenceLayer();
            reference.reference.SetAction(action);
            reference.SetMainTarget(target);
            return AddLayer(reference);
        }

        /// <summary>
        /// Creates a layer for the named action and adds it through AddLayer. Only the forward
        /// bundle is passed on, so no undo commands are recorded.
        /// </summary>
        public TimeActionInstanceLayer AddTimeActionLayerWithTarget(string actionName, AnimatableComponent target, List<object> bundledCommands = null)
        {
            TimeActionInstanceLayer layerInstance = new TimeActionInstanceLayer(actionName);
            layerInstance.SetMainTarget(target);
            return AddLayer(layerInstance, bundledCommands);
        }

        /// <summary>
        /// Same as the name-based overload but takes the action object, and records no commands at
        /// all.
        /// </summary>
        public TimeActionInstanceLayer AddTimeActionLayerWithTarget(TimeAction action, AnimatableComponent target)
        {
            TimeActionInstanceLayer layerInstance = new TimeActionInstanceLayer(action);
            layerInstance.SetMainTarget(target);
            return AddLayer(layerInstance);
        }

        internal int IndexOf<T>(T layer) where T : BaseLayer
        {
            return this.layers.IndexOf(layer);
        }

        /// <summary>
        /// Inserts the layer at the given index. The clip adopts the layer's target only when it
        /// has none of its own; otherwise the layer keeps its own target. The forward command is
        /// InsertAt with the index and layer, and the undo command is RemoveAt with the same index.
        /// </summary>
        public T InsertLayer<T>(int index, T layer, List<object> bundledCommands = null, List<object> undoBundledCommands = null) where T : BaseLayer
        {
            if (mainTarget.component == null)
            {
                SetMainTarget(layer.mainTarget.component);
            }
            layers.Insert(index, layer);
            bundledCommands?.AddRange(new object[]{$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers))}#InsertAt", new object[]{index, layer}});
            undoBundledCommands?.AddRange(new object[]{$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers))}#RemoveAt", new object[]{index}});
            return layer;
        }

        /// <summary>
        /// Appends the layer. If the clip has no target but the layer does, the clip adopts the
        /// layer's target, which the change handler passes to the existing layers when mainTarget
        /// reports it. Otherwise the layer is given the clip's target, even when that target is
        /// null. For example, a clip targeting A plus a layer targeting B ends with the layer
        /// targeting A.
        /// </summary>
        public T AddLayer<T>(T layer, List<object> bundledCommands = null, List<object> undoBundledCommands = null) where T : BaseLayer
        {
            if (mainTarget.component == null && layer.mainTarget.component != null)
            {
                SetMainTarget(layer.mainTarget.component);
            }
            else
            {
                layer.SetMainTarget(mainTarget.component);
            }
            layers.Add(layer);
            bundledCommands?.AddRange(
                new object[] { $"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers))}#Add", new object[]{layer}});
            
            // Computed after the Add, so Count - 1 is the new layer's index: with three layers
            // before the call, the undo removes index 3.
            undoBundledCommands?.AddRange(new object[]{$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers))}#RemoveAt", new object[]{this.layers.Count - 1}});
            
            return layer;
        }

        /// <summary>
        /// The undo entry captures the layer before removal, since it is gone from that index
        /// afterwards. Undo re-inserts that same layer at the same index.
        /// </summary>
        public void RemoveAt(int index, List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            if (undoBundledCommands != null)
            {
                var layer = layers[index];
                undoBundledCommands.AddRange(new object[]{$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers))}#InsertAt", new object[]{index, layer}});
            }
            layers.RemoveAt(index);
            bundledCommands?.AddRange(new object[]{$"{ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers))}#RemoveAt", new object[]{index}});
        }

        /// <summary>
        /// Removes only the first occurrence. A layer not in the clip is ignored and no commands
        /// are recorded.
        /// </summary>
        public void Remove(BaseLayer layer, List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            int index = this.layers.IndexOf(layer);
            if(index >= 0)
                RemoveAt(index, bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// Layers are cleared before the target, so any resulting target change notification has no
        /// layers to update.
        /// </summary>
        public void ClearLayers()
        {
            layers.Clear();
            SetMainTarget(null);
        }

        public void RaiseChangeRequested()
        {
            onChangeRequested?.Invoke(this, EventArgs.Empty);
        }

        public TimeLong GetStartTime()
        {
            return _playRange.start;
        }

        public TimeLong GetEndTime()
        {
            return _playRange.end;
        }

        /// <summary>
        /// Length of the play range in seconds, not the span covered by the layers;
        /// GetLayersDuration gives that span.
        /// </summary>
        public float GetDuration()
        {
            return _playRange.duration.GetSeconds();
        }

        /// <summary>
        /// Seconds from the earliest layer start to the latest layer end, which may come from
        /// different layers; zero when there are no layers.
        /// </summary>
        public float GetLayersDuration(bool untrimmedActions = true)
        {
            return GetLayersMaxTime(untrimmedActions).GetSeconds() - GetLayersMinTime(untrimmedActions).GetSeconds();
        }

        /// <summary>
        /// Finds the earliest start across layers in clip time. Each start comes from the layer
        /// range, narrowed by GetRangeStartEnd for time-action layers. When untrimmedActions is set
        /// and the action is a TimeAction, the start of its data range is mapped to clip time and
        /// used if it is earlier. The first layer seeds the minimum, so negative starts survive,
        /// and no layers gives zero. Example: layers starting at 3s and 1s, where the second one's
        /// data reaches back to 0.5s, give 0.5s.
        /// </summary>
        public TimeLong GetLayersMinTime(bool untrimmedActions = true)
        {
            TimeLong minTime = TimeLong.zero;
            bool isFirst = true;
            
            foreach (var layer in layers)
            {
                var layerStart = layer.range.start;
                var layerEnd = layer.range.end;
                
                if (layer is BaseTimeActionLayer reference)
                {
                    reference.GetRangeStartEnd(ref layerStart, ref layerEnd);
                }
                
                if (untrimmedActions &&
                    layer is BaseTimeActionLayer reference1 &&
                    layer.action != null &&
                    layer.action is TimeAction action)
                {
                    reference1.ToClipTime(action.dataRange.start, out TimeLong dataStart);
                    if (dataStart < layerStart)
                    {
                        layerStart = dataStart;
                    }
                }

                // Skips the layer unless it is the first one or its start is strictly earlier than
                // the current minimum.
                if (!isFirst && !(layerStart < minTime))
                    continue;

                minTime = layerStart;
                isFirst = false;
            }

            return minTime;
        }

        /// <summary>
        /// Mirror of GetLayersMinTime for ends. A trimmed layer end is extended to the action's
        /// data end in clip time when that is later. The first layer seeds the maximum, and an
        /// empty clip gives zero.
        /// </summary>
        public TimeLong GetLayersMaxTime(bool untrimmedActions = true)
        {
            TimeLong maxTime = TimeLong.zero;
            bool isFirst = true;
            
            foreach (var layer in layers)
            {
                var layerStart = layer.range.start;
                var layerEnd = layer.range.end;
                
                if (layer is BaseTimeActionLayer reference)
                {
                    reference.GetRangeStartEnd(ref layerStart, ref layerEnd);
                }
                
                if (untrimmedActions &&
                    layer is BaseTimeActionLayer reference1 &&
                    layer.action != null &&
                    layer.action is TimeAction action)
                {
                    reference1.ToClipTime(action.dataRange.end, out TimeLong dataEnd);
                    if (dataEnd > layerEnd)
                    {
                        layerEnd = dataEnd;
                    }
                }

                if (!isFirst && !(layerEnd > maxTime))
                    continue;

                maxTime = layerEnd;
                isFirst = false;
            }

            return maxTime;
        }

        /// <summary>
        /// Compares by reference and returns the first match in layer order, or null.
        /// </summary>
        public BaseLayer GetFirstLayerUsingAction(BaseAction action)
        {
            foreach (var layer in layers)
            {
                if (layer.action == action)
                {
                    return layer;
                }
            }

            return null;
        }

        /// <summary>
        /// Plays one frame for any layer list, not only a clip's own. animatables is one flat
        /// array, and animatablesPerLayerCount gives each layer's slice in order: with counts 2 and
        /// 3, layer 0 gets elements 0–1 and layer 1 gets elements 2–4. Four passes run in order:
        /// reset drivers and constraints, play animation with the first constraint stage, play
        /// simulations, then the second constraint stage. Any PlayConstraints call that returns
        /// true ends the whole frame immediately.
        /// </summary>
        public static void PlaybackAnimationPassFlow(TimeLong time, BaseAnimatableReference[] animatables, int[] animatablesPerLayerCount, List<BaseLayer> layers, IPostProcessable postProcessable = null)
        {
            if (animatablesPerLayerCount.Length != layers.Count)
            {
                throw new ArgumentException("[BaseClip] animatables per layer count are not aligned with a layer count itself");
            }
            int layersCount = layers.Count;
                
            // Reset layer Actions
            int j = 0;  // starts at the first layer
            int startIndex = 0; 
            for (; j < layersCount; j++)
            {
                BaseLayer layer = layers[j];
                // Layers whose live action assigns data directly are not reset here, and the
                // simulation pass skips them too.
                if (layer != null && !HasLayerDirectDataAssignment(layer))
                {
                    ReadOnlySpan<BaseAnimatableReference> layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, startIndex, animatablesPerLayerCount[j]);
                    layer.ResetDriversAndConstraints(layerAnimatables);
                }
                // Advanced even for null or skipped layers, so every later slice stays aligned
                // with its layer.
                startIndex += animatablesPerLayerCount[j];
            }


            // Playback Layers
            int i=0;
            int currentIndex = 0;
            for (; i < layersCount; i++)
            {
                BaseLayer layer = layers[i];
                if (layer != null)
                {
                    ReadOnlySpan<BaseAnimatableReference> layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, currentIndex, animatablesPerLayerCount[i]);
                    // The true flag selects the first constraint stage; the last pass calls
                    // PlayConstraints again with false.
                    layer.PlayAnimationPass(time, layerAnimatables, true);
                    if (layer.PlayConstraints(time, layerAnimatables, true, postProcessable))
                    {
                        return;
                    }
                }
                currentIndex += animatablesPerLayerCount[i];
            }
            
            // Playback simulations
            int k=0;
            int simulationIndex = 0;
            for (; k < layersCount; k++)
            {
                BaseLayer layer = layers[k];
                if (layer != null && !HasLayerDirectDataAssignment(layer))
                {
                    ReadOnlySpan<BaseAnimatableReference> layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, simulationIndex, animatablesPerLayerCount[k]);
                    layer.PlaySimulationsPass(time, layerAnimatables);
                }
                simulationIndex += animatablesPerLayerCount[k];
            }
            
            // Playback Layers constraints
            int l=0;
            int currenAppliedConstraints = 0;
            for (; l < layersCount; l++)
            {
                BaseLayer layer = layers[l];
                if (layer != null)
                {
                    // Layers driven by a live action running in the background get no second-stage
                    // constraints, though the offset still advances past them.
                    if(!(layer.action is BaseLiveAction {IsInBackground:true})){
                        ReadOnlySpan<BaseAnimatableReference> layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, currenAppliedConstraints, animatablesPerLayerCount[l]);
                        if (layer.PlayConstraints(time, layerAnimatables, false, postProcessable))
                        {
                            return;
                        }
                    }
                }
                currenAppliedConstraints += animatablesPerLayerCount[l];
            }
        }

        /// <summary>
        /// Plays this clip's own layers at the given time with no post-processing hook.
        /// </summary>
        public void PlaybackAnimationPass(TimeLong time)
        {
            var animatables = GetAllAnimatableReferences(out int[] animatablesPerLayerCount, this.layers);
            PlaybackAnimationPassFlow(time, animatables, animatablesPerLayerCount, this.layers);
        }

        /// <summary>
        /// True only for a live action that reports direct data assignment; null layers and other
        /// action types give false.
        /// </summary>
        private static bool HasLayerDirectDataAssignment(BaseLayer layer)
        {
            return layer?.action is BaseLiveAction liveAction && liveAction.HasDirectDataAssignment;
        }

        /// <summary>
        /// Fits the play range to the untrimmed layer content, editing the existing range object in
        /// place.
        /// </summary>
        internal void SetPlayRangeToLayersRange()
        {
            playRange.SetStart(GetLayersMinTime(true));
            playRange.SetEnd(GetLayersMaxTime(true));
        }
        
        /// <summary>
        /// Update Metadata with current TargetReference meta data.
        /// </summary>
        public void UpdateMetaData()
        {
            // Throws if the target is invalid or has no entity. Otherwise the metadata is rebuilt
            // from what EntityFactory returns for that entity and replaces the previous value.
            if (!mainTarget.IsValid)
            {
                throw new Exception("Trying to UpdateMetaData for Take that doesn't have a MainTarget");
            }

            if (!TryGetMainTargetEntity(out var entity))
            {
                throw new Exception("No Entity found for the MainTarget");
            }

            Entity jointCloneForMetaData = EntityFactory.CloneAndStripHierarchyForTakeMetaData(entity);
            
            this.targetReferenceMetaData = new TakeMetaData(jointCloneForMetaData);
        }

        /// <summary>
        /// Collects distinct, non-null target components across all layers in first-seen order. The
        /// Contains check makes this quadratic in the number of animatables.
        /// </summary>
        public static List<AnimatableComponent> GetAllAnimatables(List<BaseLayer> layers)
        {
            List<AnimatableComponent> animatables = new List<AnimatableComponent>();
            foreach (var layer in layers)
            {
                foreach (var r in layer.animatables)
                {
                    AnimatableComponent animatable = r.target.component;
                    if (animatable != null && !animatables.Contains(animatable))
                    {
                        animatables.Add(animatable);
                    }
                }
            }

            return animatables;
        }

        /// <summary>
        /// Flattens every layer's animatable references into one array in layer order and fills
        /// animatablesCount with each layer's share, the layout PlaybackAnimationPassFlow expects.
        /// The first loop only sizes the array. Example: layers with 2, 0 and 3 references give an
        /// array of 5 and counts 2, 0, 3.
        /// </summary>
        public static BaseAnimatableReference[] GetAllAnimatableReferences(out int[] animatablesCount, List<BaseLayer> layers)
        {
            int count= 0;
            foreach (var layer in layers)
            {
                count += layer.animatables.Count;
            }

            BaseAnimatableReference[] result = new BaseAnimatableReference[count];
            animatablesCount = new int[layers.Count];
            
            count = 0;
            for (var i=0; i < layers.Count; i++)
            {
                BaseLayer layer = layers[i];
                int currentI = 0;
                foreach (var r in layer.animatables)
                {
                    result[count] = r;
                    count++;
                    currentI++;
                }

                animatablesCount[i] = currentI;
            }

            return result;
        }

        /// <summary>
        /// Returns the first layer whose action has a constraint of type T; layers without an
        /// action are skipped by the null-conditional.
        /// </summary>
        public BaseLayer GetFirstLayerUsingConstraint<T>() where T : BaseConstraint
        {
            foreach (var layer in layers)
            {
                if (layer.action?.GetFirstConstraintByType<T>() != null)
                {
                    return layer;
                }
            }

            return null;
        }

        public bool TryGetFirstLayerUsingConstraint<T>(out BaseLayer layer) where T : BaseConstraint
        {
            layer = GetFirstLayerUsingConstraint<T>();
            return layer != null;
        }

        /// <summary>
        /// Pushes the new target into every layer in order, then raises onChangeRequested.
        /// </summary>
        private void MainTargetOnValueChange(object sender, AnimatableComponent e)
        {
            foreach (var layer in layers)
            {
                layer.SetMainTarget(e);
            }

            RaiseChangeRequested();
        }

        /// <summary>
        /// The return value of TryGetMainTargetEntity is not needed: a missing entity leaves the
        /// component null, which already makes this return false.
        /// </summary>
        public bool TryGetMainTargetEntityComponent<T>(out T entityComponent) where T : EntityComponent
        {
            TryGetMainTargetEntity(out Entity entity);
            entityComponent = entity?.GetComponent<T>();
            return entityComponent != null;
        }
        
        public bool TryGetMainTargetEntity(out Entity entity)
        {
            entity = GetMainTarget()?.entity;
            return entity != null;
        }

        /// <summary>
        /// Returns null when either the reference itself or its component is unset.
        /// </summary>
        public AnimatableComponent GetMainTarget()
        {
            return mainTarget?.component;
        }

        /// <summary>
        /// The guid string is this clip's segment in synchronized property paths; TotalPath
        /// prefixes it with BaseClip.
        /// </summary>
        [IgnoreMember] public string PathSegment => guid.ToString();

        [IgnoreMember] public string TotalPath => SerializedPropertyChange.BuildPath("BaseClip", PathSegment);
    }    
}
