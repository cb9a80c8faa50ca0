/*
 * Sets an animatable component's visibility state and, when a CoilPro time action exists, also
 * keys that state into it. The action comes from the CoilPro layer of the actor clip in the active
 * clip, or from the world's live CoilPro action when no clip is active. With an action, both paths
 * take the multiple-properties marker and each Do fills the value arrays from what
 * ClearAndKeyProperty reports. Without one, the paths name the entityVisibilityState property and
 * the arrays hold the new and old states.
 */
using System;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Entities.Helper.Enums;
using Entities.Helper;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands.CoilPro;

public class ChangeCoilProVisibilityCommand : ICommand
{
    private readonly AnimatableComponent _animatableComponent;
    private readonly Entities.Animation.Actions.TimeAction _coilProAction;
    private readonly EntityVisibilityState _oldEntityVisibilityState;
    private readonly EntityVisibilityState _entityVisibilityState;
    public string doPath { get; }
    public string undoPath { get; }
    public object[] doValues { get; private set; }
    public object[] undoValues { get; private set; }

    public ChangeCoilProVisibilityCommand(
        AnimatableComponent animatableComponentToChange,
        EntityVisibilityState entityVisibilityState)
    {
        _entityVisibilityState = entityVisibilityState;
        _animatableComponent = animatableComponentToChange ??
                               throw new ArgumentNullException(
                                   "Animatable component is missing for coil visibility command");
        // The old state is read at construction and is what Undo restores.
        _oldEntityVisibilityState = _animatableComponent.entityVisibilityState;

        // The cast expects the entity's world to be a World; any other implementation throws
        // InvalidCastException.
        var world = (World)_animatableComponent.entity.world;
        if (world.TryGetActiveClip(out var clipPlayer))
        {
            var actorClip = world.GetActorClip(clipPlayer, _animatableComponent, out _, out var targetPropertyPath);
            // This is null when the actor clip has no CoilPro layer, and the command then acts as
            // a plain property change.
            _coilProAction = actorClip.GetCoilProLayer()?.timeAction;
        }
        else
        {
            _coilProAction = world.GetCoilProLiveAction();
        }

        if (_coilProAction != null)
        {
            // Returns early, so doValues and undoValues stay null until the first Do fills them.
            undoPath = doPath = "MultiplePropertiesPrefix";
            return;
        }

        undoPath = doPath =
            ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, "entityVisibilityState");

        doValues = new object[] { _entityVisibilityState };
        undoValues = new object[] { _oldEntityVisibilityState };
    }

    public bool Do()
    {
        _animatableComponent.SetEntityVisibilityState(_entityVisibilityState);
        if (_coilProAction != null)
        {
            var newValues = new List<object>();
            var oldValues = new List<object>();
            // Collects the new and old keyed values into lists that replace both arrays on every
            // Do or Redo.
            _coilProAction.ClearAndKeyProperty(_entityVisibilityState, _animatableComponent,
                "*CoilPro*", "entityVisibilityState",
                newValues, oldValues);
            doValues = newValues.ToArray();
            undoValues = oldValues.ToArray();
        }

        return true;
    }

    public bool Redo()
    {
        return Do();
    }

    public bool Undo()
    {
        _animatableComponent.SetEntityVisibilityState(_oldEntityVisibilityState);

        // No lists are passed here, so undoValues keep whatever the last Do stored.
        _coilProAction?.ClearAndKeyProperty(
            _oldEntityVisibilityState, _animatableComponent, "*CoilPro*",
            "entityVisibilityState");
        return true;
    }
}
