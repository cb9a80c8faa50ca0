/*
 * Resets an actor's position to its local origin and moves it back on undo. The previous offset is
 * the hip transform's position, read when the command is built. Do and undo both call
 * ResetPosition through the same path and differ only in the value passed.
 */
using System.Numerics;
using Entities.Components;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{
    public class ResetActorPositionToLocalOriginCommand : ICommand
    {
        readonly NewtonComponent _actor;

        readonly Vector3 _positionOffset;
        readonly Vector3 _prevPositionOffset;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; }

        public object[] undoValues { get; }

        public ResetActorPositionToLocalOriginCommand(NewtonComponent actor)
        {
            _actor = actor ?? throw new System.ArgumentNullException("[ResetActorPositionToLocalOriginCommand] actor must be not null");
            _positionOffset = Vector3.Zero;
            // The constructor throws when the actor has no humanoid component, no hip entity or no
            // transform, so any command that is built has a previous position to return to.
            var actorHipTransform = _actor.humanoidComponent?.hip.entity?.transform ?? throw new System.ArgumentNullException("[ResetActorPositionToLocalOriginCommand] actor hip's transform component is empty");

            _prevPositionOffset = actorHipTransform.position;

            doPath = SerializedPropertyChange.BuildPath(actor.TotalPath, nameof(actor.ResetPosition));
            // Do passes Vector3.Zero, while Undo passes back the hip position saved at
            // construction.
            doValues = new object[] { _positionOffset };
            undoPath = doPath;
            undoValues = new object[] { _prevPositionOffset };
        }

        public bool Do()
        {
            _actor.ResetPosition(_positionOffset);

            return true;
        }

        public bool Redo()
        {
            return Do();
        }


        public bool Undo()
        {
            _actor.ResetPosition(_prevPositionOffset);

            return true;
        }
    }
}
