/*
 * Picks a humanoid mesh visibility state from the capture devices paired with a Newton component.
 * It applies that state and records the change as path and value pairs. If the entity has an actor
 * clip, the state is also keyed into that clip's root layer. Unlike the fixed-state commands, the
 * target state and the previous state are both worked out in Do. A Redo after an Undo therefore
 * re-reads both the pairing and the current state.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Helper.Enums;

namespace EntitiesUserFunctions.Commands
{
    public class ChangeToCalculatedMeshVisibilityState : ICommand
    {
        private readonly AnimatableComponent _animatableComponent;
        private readonly NewtonComponent _newtonComponent;
        private readonly IActorClip _baseActorClip;

        private MeshVisibilityState _oldVisibilityState;
        private MeshVisibilityState _visibilityState;

        private TimeAction _timeAction;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeToCalculatedMeshVisibilityState(NewtonComponent newtonComponent)
        {
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException(nameof(newtonComponent));
            // The Newton component must have an animatable component. Without one, construction
            // throws.
            _animatableComponent = newtonComponent.animatableComponent ?? throw new ArgumentNullException("Animatable component is missing for mesh visibility command");
            WorldHelper.TryGetActorClip(_animatableComponent.entity, out _baseActorClip);
            doPath = undoPath = "MultiplePropertiesPrefix";
        }
        public bool Do()
        {
            // The state is computed at Do time, so pairing changes between Do and Redo give a
            // different result.
            _visibilityState = GetMeshVisibilityState(_newtonComponent);
            // The old state is captured here rather than in the constructor. Undo goes back to the
            // state just before the most recent Do.
            _oldVisibilityState = _animatableComponent.HumanoidMeshVisibilityState;
            _animatableComponent.SetHumanoidMeshVisibilityState(_visibilityState);

            List<object> doValuesList = new List<object>();
            List<object> undoValuesList = new List<object>();

            doValuesList.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, new object[] { "HumanoidMeshVisibilityState" }));
            doValuesList.Add(new object[] { _visibilityState });

            undoValuesList.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, new object[] { "HumanoidMeshVisibilityState" }));
            undoValuesList.Add(new object[] { _oldVisibilityState });

            if (_baseActorClip != null)
            {
                // Makes sure the clip has a root layer, and lets that step add its own do and undo
                // entries before the key is written.
                var hipsCaptureLayer = _baseActorClip.AddRootLayerIfNotExist(doValuesList, undoValuesList);

                _timeAction = hipsCaptureLayer.action as TimeAction;

                // Keys the value read back from the component after the set call, together with
                // the do and undo entries.
                _timeAction.ClearAndKeyProperty(_animatableComponent.HumanoidMeshVisibilityState, _animatableComponent, "*MainTarget*", "HumanoidMeshVisibilityState", doValuesList, undoValuesList);
            }

            doValues = doValuesList.ToArray();
            undoValues = undoValuesList.ToArray();

            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _animatableComponent.SetHumanoidMeshVisibilityState(_oldVisibilityState);

            // Keying is skipped when no actor clip was found. The component state is restored
            // either way.
            if (_baseActorClip != null)
            {
                _timeAction.ClearAndKeyProperty(_oldVisibilityState, _animatableComponent, "*MainTarget*", "HumanoidMeshVisibilityState");
            }

            return true;
        }


        /// <summary>
        /// Gathers three pairing flags and maps them to a state through the overload below.
        /// </summary>
        private MeshVisibilityState GetMeshVisibilityState(NewtonComponent newtonComponent)
        {
            var hasBodyPaired = newtonComponent.TryGetPairedBodyCapture(out _, false);
            // Hands count as paired only when both the left and right gloves are paired. The
            // non-short-circuit & runs both lookups even when the left one fails.
            var hasHandsPaired = newtonComponent.TryGetPairedSmartgloveLeft(out _) & newtonComponent.TryGetPairedSmartgloveRight(out _);
            var hasFacePaired = newtonComponent.TryGetPairedFaceCapture(out _);

            return GetMeshVisibilityState(hasBodyPaired, hasHandsPaired, hasFacePaired);
        }
        /// <summary>
        /// Precedence: body, then hands with face, then hands, then face. With no device paired the
        /// result falls back to Body. For example, both gloves and face paired with no body gives
        /// HandsAndFace. Only the left glove plus face gives Face.
        /// </summary>
        private MeshVisibilityState GetMeshVisibilityState(bool hasBodyPaired, bool hasHandsPaired, bool hasFacePaired)
        {
            if (hasBodyPaired)
            {
                return MeshVisibilityState.Body;
            }
            else if (hasHandsPaired && hasFacePaired)
            {
                return MeshVisibilityState.HandsAndFace;
            }
            else if (hasHandsPaired)
            {
                return MeshVisibilityState.Hands;
            }
            else if (hasFacePaired)
            {
                return MeshVisibilityState.Face;
            }
            return MeshVisibilityState.Body;
        }
    }
}
