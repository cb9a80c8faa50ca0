/*
 * Replaces an actor profile component's data as one undoable step, and restores a snapshot taken
 * at construction on undo. Both paths name the component's SetFromActorProfileData entry. The
 * value arrays hold the new data and the snapshot, so do and undo differ only in their values.
 */
using System;
using Entities.Components;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.ActorProfile;

public class SetActorProfileDataCommand : ICommand
{
    private readonly ActorProfileComponent _actorProfileComponent;

    private readonly ActorProfileData _previousActorProfileData;
    private readonly ActorProfileData _newActorProfileData;
    public string doPath { get; private set; }
    public string undoPath { get; private set; }
    public object[] doValues { get; private set; }
    public object[] undoValues { get; private set; }

    public SetActorProfileDataCommand(ActorProfileComponent actorProfile, ActorProfileData newActorProfileData)
    {
        _actorProfileComponent = actorProfile ?? throw new ArgumentNullException(nameof(actorProfile));

        // The snapshot is taken when the command is built, not when Do runs, so Undo discards any
        // change made to the component in between.
        _previousActorProfileData = new ActorProfileData(_actorProfileComponent);
        _newActorProfileData = newActorProfileData;

        doPath = undoPath = SerializedPropertyChange.BuildPath(_actorProfileComponent.TotalPath,
            "SetFromActorProfileData");

        doValues = new object[] { newActorProfileData };

        undoValues = new object[] { _previousActorProfileData };
    }

    public bool Do()
    {
        _actorProfileComponent.SetFromActorProfileData(_newActorProfileData);
        // Always reports true, whether or not the data actually differed.
        return true;
    }

    public bool Redo()
    {
        return Do();
    }

    public bool Undo()
    {
        _actorProfileComponent.SetFromActorProfileData(_previousActorProfileData);
        return true;
    }
}
