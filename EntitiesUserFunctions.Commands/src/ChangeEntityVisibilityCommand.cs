/*
 * Sets an entity's visibility state and records the change for replay. If the entity has an actor
 * clip, the state is also keyed into that clip's root layer. Do sets the state on the component,
 * then builds paired do and undo lists: a property path followed by an object array holding the
 * value. When there is an actor clip, the root layer helper and the keying call append their own
 * entries to these lists. Undo restores the state captured at construction and re-keys the same
 * time action, if one was found.
 */
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Helper.Enums;
using System;
using System.Collections.Generic;

namespace EntitiesUserFunctions.Commands
{
    public class ChangeEntityVisibilityCommand : ICommand
    {
        private readonly AnimatableComponent _animatableComponent;
        private readonly IActorClip _actorClip;

        /// <summary>
        /// Captured in the constructor, not in Do, so Undo restores the state as it was when the
        /// command was created.
        /// </summary>
        private readonly EntityVisibilityState _oldEntityVisibilityState;
        private readonly EntityVisibilityState _entityVisibilityState;

        private TimeAction _timeAction;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeEntityVisibilityCommand(AnimatableComponent animatableComponent, EntityVisibilityState entityVisibilityState)
        {
            _entityVisibilityState = entityVisibilityState;
            _animatableComponent = animatableComponent ?? throw new ArgumentNullException(nameof(animatableComponent));
            _oldEntityVisibilityState = _animatableComponent.entityVisibilityState;
            doPath = undoPath = "MultiplePropertiesPrefix";
            // May leave _actorClip null. The command then changes only the component and keys
            // nothing.
            WorldHelper.TryGetActorClip(_animatableComponent.entity, out _actorClip);
        }
        public bool Do()
        {
            _animatableComponent.SetEntityVisibilityState(_entityVisibilityState);

            List<object> doValuesList = new List<object>();
            List<object> undoValuesList = new List<object>();

            // Each change is stored as a path entry followed by an object array of values. This
            // one targets the component's entityVisibilityState.
            doValuesList.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, new object[] { "entityVisibilityState" }));
            doValuesList.Add(new object[] { _entityVisibilityState });

            undoValuesList.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, new object[] { "entityVisibilityState" }));
            undoValuesList.Add(new object[] { _oldEntityVisibilityState });

            if (_actorClip != null)
            {
                // Makes sure the clip has a root layer, and lets that step add its own do and undo
                // entries before the key is written.
                var hipsCaptureLayer = _actorClip.AddRootLayerIfNotExist(doValuesList, undoValuesList);

                _timeAction = hipsCaptureLayer.action as TimeAction;

                _timeAction.ClearAndKeyProperty(_entityVisibilityState, _animatableComponent, "*MainTarget*", "entityVisibilityState", doValuesList, undoValuesList);
            }

            doValues = doValuesList.ToArray();
            undoValues = undoValuesList.ToArray();

            return true;
        }

        public bool Redo()
        {
            // Repeats the whole of Do, so the value lists are rebuilt and the root-layer check
            // runs again.
            return Do();
        }

        public bool Undo()
        {
            _animatableComponent.SetEntityVisibilityState(_oldEntityVisibilityState);

            // _timeAction stays null unless Do ran with an actor clip. In that case only the
            // component is restored.
            _timeAction?.ClearAndKeyProperty(_oldEntityVisibilityState, _animatableComponent, "*MainTarget*", "entityVisibilityState");

            return true;
        }
    }
}
