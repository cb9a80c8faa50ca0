/*
 * Declares the clip contract: identity, a play range, start and end times and durations, and a
 * main animatable target. It covers finding layers by action or constraint type, and inserting,
 * adding, removing and clearing layers with optional bundled and undo command lists. It also
 * builds layers bound to a live action or a time action for a target.
 */
using System;
using Entities.Abstractions.Generics;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using EntityTypes;

namespace Entities.Animation
{
    /// <summary>
    /// Used to contain layers
    /// </summary>
    public interface IClip
    {
        event EventHandler onChangeRequested;

        Guid Guid { get; }

        string Name { get; }

        void RaiseChangeRequested();

        void UpdateMetaData();

        void PlaybackAnimationPass(TimeLong time);

        /// <summary>
        /// Paired with SetPlayRange, which accepts an untyped object rather than a TimeRangeLong.
        /// </summary>
        TimeRangeLong playRange { get; set; }

        void SetPlayRange(object newPlayRange);

        TimeLong GetStartTime();

        TimeLong GetEndTime();

        float GetDuration();

        /// <summary>
        /// untrimmedActions defaults to true.
        /// </summary>
        float GetLayersDuration(bool untrimmedActions = true);

        void SetMainTarget(AnimatableComponent target);

        bool HasValidMainTarget();

        bool TryGetMainTargetEntity(out Entity entity);

        /// <summary>
        /// The type is restricted to EntityComponent subtypes.
        /// </summary>
        bool TryGetMainTargetEntityComponent<T>(out T entityComponent)
            where T : EntityComponent;

        BaseLayer GetFirstLayerUsingAction(BaseAction action);

        BaseLayer GetFirstLayerUsingConstraint<T>()
            where T : Constraints.BaseConstraint;

        /// <summary>
        /// The Try form reports success as a bool and returns the layer through its out parameter.
        /// </summary>
        bool TryGetFirstLayerUsingConstraint<T>(out BaseLayer layer)
            where T : Constraints.BaseConstraint;

        EventList<BaseLayer> GetLayers();

        /// <summary>
        /// Returns the same concrete layer type that was passed in, so callers keep that type
        /// without casting.
        /// </summary>
        T InsertLayer<T>(int index, T layer, System.Collections.Generic.List<object> bundledCommands = null,
            System.Collections.Generic.List<object> undoBundledCommands = null)
            where T : BaseLayer;

        T AddLayer<T>(T layer, System.Collections.Generic.List<object> bundledCommands = null,
            System.Collections.Generic.List<object> undoBundledCommands = null)
            where T : BaseLayer;

        void RemoveAt(int index, System.Collections.Generic.List<object> bundledCommands = null,
            System.Collections.Generic.List<object> undoBundledCommands = null);

        void Remove(BaseLayer layer, System.Collections.Generic.List<object> bundledCommands = null,
            System.Collections.Generic.List<object> undoBundledCommands = null);

        void ClearLayers();

        LiveTimeActionReferenceLayer AddLiveLayerWithAction(
            Actions.LiveActions.BaseLiveAction action, AnimatableComponent target);

        TimeActionInstanceLayer AddTimeActionLayerWithTarget(TimeAction action,
            AnimatableComponent target);

        /// <summary>
        /// Unlike the overload that takes an action, this name-based overload accepts an optional
        /// bundled command list.
        /// </summary>
        TimeActionInstanceLayer AddTimeActionLayerWithTarget(string actionName,
            AnimatableComponent target, System.Collections.Generic.List<object> bundledCommands = null);
    }
}
