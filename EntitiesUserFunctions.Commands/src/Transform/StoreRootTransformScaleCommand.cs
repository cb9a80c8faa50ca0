using EntitiesUserFunctions.Interfaces;
using System;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Command to modify the Scale spatial vector (X, Y, Z) of the Root Transform of a given <see cref="Entities.Animation.ActorClip"/>.
    /// </summary>
    public class StoreRootTransformScaleCommand : ICommand
    {
        /// <summary>
        /// Root scale store for a clip; Do and Undo touch only the clip, never a target transform.
        /// </summary>
        private readonly Entities.Animation.ActorClip _actorClip;
        private Vector3 _scale;
        private readonly Vector3 _previousScale;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public StoreRootTransformScaleCommand(Entities.Animation.ActorClip actorClip, Vector3 scale)
        {
            _actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
            _scale = scale;

            // The scale current at construction becomes the fixed undo value.
            _previousScale = _actorClip.rootScale;
            doPath = undoPath = Entities.Connection.SerializedPropertyChange.BuildPath(actorClip.TotalPath, "set_root_transform_scale");
            doValues = new object[] { scale };
            undoValues = new object[] { _previousScale };
        }

        /// <summary>
        /// Writes the clip immediately, whereas Update(Vector3) only records the value for the next
        /// Do.
        /// </summary>
        public void UpdateScale(Vector3 scale)
        {
            doValues[0] = scale;
            _scale = scale;
            _actorClip.SetRootTransformScale(scale);
        }

        public bool Do()
        {
            _actorClip.SetRootTransformScale(_scale);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _actorClip.SetRootTransformScale(_previousScale);
            return true;
        }

        /// <summary>
        /// Updates the Scale spatial vector (X, Y, Z) of the encapsulated <see cref="Entities.Animation.ActorClip"/>.
        /// </summary>
        /// <param name="newValue">New Root Transform Scale value of the <see cref="Entities.Animation.ActorClip"/>.</param>
        /// <returns>Always true.</returns>
        public bool Update(Vector3 newValue)
        {
            // No write to the clip here; the new scale takes effect on Do or Redo.
            _scale = newValue;
            doValues[0] = newValue;
            return true;
        }

        /// <inheritdoc cref="IUpdatableCommand.Update(object, bool)"/>
        public bool Update(object newValue, bool updateNewValue = true)
        {
            // A non-Vector3 value throws InvalidCastException; updateNewValue is ignored.
            return Update((Vector3)newValue);
        }
    }
}
