/*
 * Attaches a CoilPro emitter and its live action to a live actor clip and creates the clip's
 * CoilPro layer. Undo clears both references and removes the layer. Each pass rebuilds the
 * matching value array from what the clip methods add to a fresh list. Both paths are the fixed
 * multiple-properties marker.
 */
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;

namespace EntitiesUserFunctions.Commands.CoilPro;

public class LiveActorClipAddCoilCommand : ICommand
{
    private readonly LiveActorClip _liveActorClip;

    private readonly CoilProComponent _emitter;
    private readonly CoilProLiveAction _coilProLiveAction;

    public string doPath => "MultiplePropertiesPrefix";

    public string undoPath => "MultiplePropertiesPrefix";

    public object[] doValues { get; private set; }
    public object[] undoValues { get; private set; }

    public LiveActorClipAddCoilCommand(LiveActorClip liveActorClip, Entity coilRootEntity,
        BaseLiveAction coilLiveAction)
    {
        _liveActorClip = liveActorClip;
        _emitter = coilRootEntity.GetComponent<CoilProComponent>();
        // This is a direct cast, so a live action of another type throws InvalidCastException
        // here.
        _coilProLiveAction = (CoilProLiveAction)coilLiveAction;
    }

    public bool Do()
    {
        var newValues = new List<object>();
        _liveActorClip.SetCoilProReferences(_emitter, _coilProLiveAction, newValues);
        // References are set before the layer is created, and Undo clears them before removing it.
        _liveActorClip.CreateCoilProLayer(newValues);
        doValues = newValues.ToArray();
        return true;
    }

    public bool Redo()
    {
        return Do();
    }

    public bool Undo()
    {
        var oldValues = new List<object>();
        _liveActorClip.SetCoilProReferences(null, null, oldValues);
        _liveActorClip.RemoveCoilProLayer(oldValues);
        undoValues = oldValues.ToArray();
        return true;
    }
}
