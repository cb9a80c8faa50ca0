/*
 * Applies a new value to a transform as an undoable command, and in auto-key mode also keys the
 * change into an animation layer. The constructor reads the old value and property key through the
 * subclass's GetTransformValue. When auto-keying, it also looks up a time action and reference
 * key. Do applies the value through OnUpdate and fills the paths and values either from KeyThis
 * under the multi-property prefix or as one path and value pair. Update lets a continuous edit
 * change the value in place; it runs Do first if no path exists yet, then rewrites doValues
 * without changing their length.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntitiesUserFunctions.Interfaces;
using Entities;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands.Transform
{
    public abstract class TransformCommandBase : ICommandContinuousUpdate
    {
        /// <summary>
        /// Captured once in the constructor; Undo always reapplies this value.
        /// </summary>
        private readonly object _oldValue;
        /// <summary>
        /// Replaced by Update unless updateNewValue is false; Redo reapplies it.
        /// </summary>
        private object _newValue;
        /// <summary>
        /// Property key supplied by the subclass, used to build the single-value path when no
        /// keying entries are recorded.
        /// </summary>
        private readonly string _key;

        protected TransformComponent TargetTransform { get; }

        //True for local, false for world
        public bool IsLocalSpace { get; private set; } = true;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public bool IsAutoKeyTheChange { get; private set; }

        private readonly TimeAction _timeAction = null;
        private readonly string _referenceKey = null;

        /// <summary>
        /// Key-creation entries build up across Do calls and are put before the key changes, so
        /// Update can rebuild a list of the same length.
        /// </summary>
        private readonly List<object> _creationList;
        private readonly List<object> _undoCreationList;

        public TransformCommandBase(TransformComponent transform, object newValue, bool isLocal, bool addAkey)
        {
            IsLocalSpace = isLocal;
            IsAutoKeyTheChange = addAkey;

            TargetTransform = transform ?? throw new ArgumentNullException(nameof(transform));
            // GetTransformValue is called here, after TargetTransform and IsLocalSpace are set,
            // because subclasses read both.
            GetTransformValue(out _key, out var oldValue);
            _oldValue = oldValue;
            _newValue = newValue;

            if (IsAutoKeyTheChange)
            {
                // Throws when no AnimatableComponent is found; a null layer, or an action that is
                // not a TimeAction, leaves _timeAction null.
                GetLayerAndReferenceKey(transform.entity, out var animationLayer, out _referenceKey);
                _timeAction = animationLayer?.action as TimeAction;
            }
            else
            {
                _timeAction = null;
                _referenceKey = null;
            }
            _creationList = new List<object>();
            _undoCreationList = new List<object>();
        }

        public TransformCommandBase(TransformComponent transform, object newValue, bool isLocal, bool addAkey, TimeAction timeAction, string referenceKey)
            : this(transform, newValue, isLocal, addAkey)
        {
            // The given time action and reference key replace the looked-up ones only when both
            // are usable; otherwise the chained constructor's values stay.
            if (timeAction != null && !string.IsNullOrWhiteSpace(referenceKey))
            {
                _timeAction = timeAction;
                _referenceKey = referenceKey;
            }
        }

        protected abstract string GetKeyPropertyName();
        /// <summary>
        /// Called from the base constructor, before a subclass constructor body runs, so
        /// implementations must not rely on fields set there.
        /// </summary>
        protected abstract void GetTransformValue(out string key, out object value);
        /// <summary>
        /// Applies the value to TargetTransform; Do and Update pass it boxed, so implementations
        /// unbox it to their own type.
        /// </summary>
        protected abstract void OnUpdate(object newValue);

        /// <summary>
        /// Get the Animation Layer which will register the keyframes, and the reference key to access the layer
        /// </summary>
        /// <param name="entity">The entity to look for the animation layer</param>
        /// <param name="animatableLayer">The Animation Layer which will register the keyframes</param>
        /// <param name="referenceKey">The reference key to access the layer</param>
        public static void GetLayerAndReferenceKey(Entity entity, out BaseLayer animatableLayer, out string referenceKey)
        {
            AnimatableComponent animatable = entity.GetComponentInParent<AnimatableComponent>()
                ?? throw new Exception("AnimatableComponent missing in root " + entity.name);

            World world = entity.world as World;
            // With an active clip, the layer and key come from that clip's actor clip; otherwise
            // they come from the live actor clip.
            if (world.TryGetActiveClip(out var iClipPlayer))
                world.GetActorClip(iClipPlayer, animatable, out animatableLayer, out referenceKey);

            else
                world.GetLiveActorClip(animatable, out animatableLayer, out referenceKey);
        }

        public bool Do()
        {
            if (TargetTransform != null)
                OnUpdate(_newValue);

            if (IsAutoKeyTheChange)
            {
                doPath = "MultiplePropertiesPrefix";
                undoPath = "MultiplePropertiesPrefix";
                List<object> newCreationList = new List<object>();
                List<object> doList = new List<object>();
                List<object> undoCreationList = new List<object>();
                List<object> undoList = new List<object>();
                // KeyThis fills four lists: creation and change entries, each for do and for undo.
                TargetTransform.KeyThis(GetKeyPropertyName(), _timeAction, _referenceKey, newCreationList, doList, undoCreationList, undoList);
                //Add the commands of key creation due to the smart key mode of animation editor
                _creationList.AddRange(newCreationList);
                _undoCreationList.AddRange(undoCreationList);
                // For example, two creation entries and three key changes give five doValues, with
                // the creations at indexes 0 and 1.
                if (_creationList.Count > 0)
                    doList.InsertRange(0, _creationList);
                if (_undoCreationList.Count > 0)
                    undoList.InsertRange(0, _undoCreationList);
                doValues = doList.ToArray();
                undoValues = undoList.ToArray();
            }
            // The left test short-circuits, so undoValues, which is still null without auto-key,
            // is never read. Auto-key mode also falls back to the single-path form when KeyThis
            // produced no undo entries.
            if (!IsAutoKeyTheChange || undoValues.Length == 0)
            {
                //If we are not in AutoKey mode or on the key mode "smart", we want to update the path
                doPath = undoPath = SerializedPropertyChange.BuildPath(TargetTransform.TotalPath, _key);
                undoValues = new object[] { _oldValue };
                doValues = new object[] { _newValue };
            }

            return true;
        }

        /// <summary>
        /// Update is called with updateNewValue false, so the stored new value is kept.
        /// </summary>
        public bool Redo()
        {
            if (TargetTransform != null)
            {
                Update(_newValue, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies the old value without storing it as the new one. In auto-key mode Update then
        /// rebuilds doValues from KeyThis after the old value is applied.
        /// </summary>
        public bool Undo()
        {
            if (TargetTransform != null)
            {
                Update(_oldValue, false);
                return true;
            }
            return false;
        }

        /// <inheritdoc cref="IUpdatableCommand.Update(object, bool)"/>
        public bool Update(object newValue, bool updateNewValue = true)
        {
            // Passing false lets Undo apply the old value temporarily while keeping the new value
            // for Redo.
            if (updateNewValue)
                _newValue = newValue;

            // Runs Do when no paths exist yet, so doValues exists before it is rewritten below.
            if (string.IsNullOrEmpty(doPath) || string.IsNullOrEmpty(undoPath))
                Do();

            OnUpdate(newValue);

            //If a call of KeyThis is needed to update the values of the doValues (case "MultiplePropertiesPrefix", see behaviour in the Do() function)
            if (IsAutoKeyTheChange && doPath == "MultiplePropertiesPrefix")
            {
                List<object> newDoList = new List<object>();
                // Only the do list is rebuilt; null is passed for the other three lists.
                TargetTransform.KeyThis(GetKeyPropertyName(), _timeAction, _referenceKey, null, newDoList, null, null);
                //Add the commands of key creation due to the smart key mode of animation editor
                if (_creationList != null && _creationList.Count > 0)
                    newDoList.InsertRange(0, _creationList);
                
                // doValues is overwritten element by element, so the rebuilt list must match the
                // length Do recorded; a mismatch throws.
                if (doValues.Length != newDoList.Count)
                    throw new InvalidOperationException("Transform base command updated list have to be same length as intialization list");
                
                for (int i = 0; i < doValues.Length; i++)
                    doValues[i] = newDoList[i];
            }
            else
                doValues[0] = _newValue;
            
            return true;
        }
    }
}
