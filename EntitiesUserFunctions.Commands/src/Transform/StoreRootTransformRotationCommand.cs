using EntitiesUserFunctions.Interfaces;
using System;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Command to modify the Rotation spatial vector (X, Y, Z, W) of the Root Transform of a given <see cref="Entities.Animation.ActorClip"/>.
    /// </summary>
    public class StoreRootTransformRotationCommand : ICommand
    {
        /// <summary>
        /// Root rotation store for a clip; unlike the position command it never moves the main
        /// target.
        /// </summary>
        private readonly Entities.Animation.ActorClip _actorClip;
        private Quaternion _rotation;
        private readonly Quaternion _previousRotation;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public StoreRootTransformRotationCommand(Entities.Animation.ActorClip actorClip, Quaternion rotation)
        {
            _actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
            _rotation = rotation;

            // Captured once at construction and used by Undo, so the undo value never follows
            // later updates.
            _previousRotation = _actorClip.rootRotation;
            doPath = undoPath = Entities.Connection.SerializedPropertyChange.BuildPath(actorClip.TotalPath, "set_root_transform_rotation");
            doValues = new object[] { rotation };
            undoValues = new object[] { _previousRotation };
        }

        public bool Do()
        {
            _actorClip.SetRootTransformRotation(_rotation);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _actorClip.SetRootTransformRotation(_previousRotation);
            return true;
        }

        /// <summary>
        /// Updates the Rotation spatial vector (X, Y, Z, W) of the encapsulated <see cref="Entities.Animation.ActorClip"/>.
        /// </summary>
        /// <param name="newValue">New Root Transform Rotation value of the <see cref="Entities.Animation.ActorClip"/>.</param>
        /// <returns>Always true.</returns>
        public bool Update(Quaternion newValue)
        {
            // Only the stored value and doValues change; the clip keeps its rotation until Do or
            // Redo runs.
            _rotation = newValue;
            doValues[0] = _rotation;
            return true;
        }

        /// <inheritdoc cref="IUpdatableCommand.Update(object, bool)"/>
        public bool Update(object newValue, bool updateNewValue = true)
        {
            // A non-Quaternion value throws InvalidCastException; updateNewValue is ignored.
            return Update((Quaternion)newValue);
        }
    }
}
