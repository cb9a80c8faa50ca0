/*
 * Sets how a humanoid's mesh is shown and records the change for replay. If the entity has an
 * actor clip, the state is also keyed into that clip's root layer. Do sets the state, then builds
 * paired do and undo lists of a property path followed by an object array of values. The root
 * layer helper and the keying call append their own entries to these lists. Undo restores the
 * state captured at construction and re-keys the stored time action, if any.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Helper.Enums;

namespace EntitiesUserFunctions.Commands
{
    public class ChangeHumanoidMeshVisibilityCommand : ICommand
    {
        private readonly AnimatableComponent _animatableComponent;
        private readonly IActorClip _actorClip;

        /// <summary>
        /// Read when the command is built, so Undo restores the state as it was at construction.
        /// </summary>
        private readonly MeshVisibilityState _oldVisibilityState;
        private readonly MeshVisibilityState _visibilityState;

        private TimeAction _timeAction;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeHumanoidMeshVisibilityCommand(AnimatableComponent animatableComponent, MeshVisibilityState visibilityState)
        {
            _visibilityState = visibilityState;
            _animatableComponent = animatableComponent ?? throw new ArgumentNullException(nameof(animatableComponent));
            _oldVisibilityState = _animatableComponent.HumanoidMeshVisibilityState;
            doPath = undoPath = "MultiplePropertiesPrefix";
            // If no actor clip is found, _actorClip is null and only the component's state
            // changes.
            WorldHelper.TryGetActorClip(_animatableComponent.entity, out _actorClip);
        }
        public bool Do()
        {
            _animatableComponent.SetHumanoidMeshVisibilityState(_visibilityState);

            List<object> doValuesList = new List<object>();
            List<object> undoValuesList = new List<object>();
           
            doValuesList.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, new object[] { "HumanoidMeshVisibilityState" }));
            doValuesList.Add(new object[] { _visibilityState });

            undoValuesList.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, new object[] { "HumanoidMeshVisibilityState" }));
            undoValuesList.Add(new object[] { _oldVisibilityState });

            if (_actorClip != null)
            {
                // Makes sure the clip has a root layer, and lets that step add its own do and undo
                // entries before the key is written.
                var hipsCaptureLayer = _actorClip.AddRootLayerIfNotExist(doValuesList, undoValuesList);

                _timeAction = hipsCaptureLayer.action as TimeAction;

                // Keys the value read back from the component after the set call above, not the
                // _visibilityState field.
                _timeAction.ClearAndKeyProperty(_animatableComponent.HumanoidMeshVisibilityState, _animatableComponent, "*MainTarget*", "HumanoidMeshVisibilityState", doValuesList, undoValuesList);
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
            _animatableComponent.SetHumanoidMeshVisibilityState(_oldVisibilityState);

            // _timeAction stays null unless Do ran with an actor clip. In that case only the
            // component is restored.
            _timeAction?.ClearAndKeyProperty(_oldVisibilityState, _animatableComponent, "*MainTarget*", "HumanoidMeshVisibilityState");

            return true;
        }
    }
}
