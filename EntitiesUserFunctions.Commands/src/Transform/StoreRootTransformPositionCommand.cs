using EntitiesUserFunctions.Interfaces;
using System;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Command to modify the Position spatial vector (X, Y, Z) of the Root Transform of a given <see cref="Entities.Animation.ActorClip"/>.
    /// </summary>
    public class StoreRootTransformPositionCommand : ICommand
    {
        /// <summary>
        /// The clip whose root position is stored; never null after construction.
        /// </summary>
        private readonly Entities.Animation.ActorClip _actorClip;
        private Vector3 _position;
        private readonly Vector3 _previousPosition;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        /// <summary>
        /// The previous position is read from the clip here, so the undo value is the one current
        /// when the command is built, not when Do runs.
        /// </summary>
        public StoreRootTransformPositionCommand(Entities.Animation.ActorClip actorClip, Vector3 position)
        {
            _actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
            _position = position;

            _previousPosition = _actorClip.rootPosition;
            // Do and undo share one path and differ only in value, so a listener applies either
            // side the same way.
            doPath = undoPath = Entities.Connection.SerializedPropertyChange.BuildPath(actorClip.TotalPath, "set_root_transform_position");
            doValues = new object[] { position };
            undoValues = new object[] { _previousPosition };
        }

        public bool Do()
        {
            _actorClip.SetRootTransformPosition(_position);
            // The main target's root is moved too only when the clip has a valid main target;
            // otherwise only the clip's stored value changes.
            if (_actorClip.HasValidMainTarget())
                _actorClip.GetMainTargetNewton().entity.root.transform.SetWorldPosition(_position);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // Undo restores the value captured at construction, even after UpdatePosition has
            // changed the current one.
            _actorClip.SetRootTransformPosition(_previousPosition);
            if (_actorClip.HasValidMainTarget())
                _actorClip.GetMainTargetNewton().entity.root.transform.SetWorldPosition(_previousPosition);
            return true;
        }

        /// <summary>
        /// Updates the Position spatial vector (X, Y, Z) of the encapsulated <see cref="Entities.Animation.ActorClip"/>.
        /// </summary>
        /// <param name="position">New Root Transform Position value of the <see cref="Entities.Animation.ActorClip"/>.</param>
        public void UpdatePosition(Vector3 position)
        {
            // Replacing element zero keeps the same array instance, so anyone holding doValues
            // sees the new position.
            doValues[0] = position;
            _position = position;
            // Unlike Do, this writes only to the clip and leaves the main target's transform where
            // it is.
            _actorClip.SetRootTransformPosition(position);
        }

        /// <inheritdoc cref="IUpdatableCommand.Update(object, bool)"/>
        public bool Update(object newValue, bool updateNewValue = true)
        {
            // Throws InvalidCastException if newValue is not a boxed Vector3; updateNewValue is
            // ignored.
            UpdatePosition((Vector3)newValue);
            return true;
        }
    }
}
