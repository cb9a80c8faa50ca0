/*
 * Resets a transform's local scale to one on each axis as an undoable command. Everything is
 * prepared in the constructor: the previous scale, one path built from the transform path and the
 * scale key, and one-element value arrays for do and undo. Do and Undo then only write the stored
 * vectors, and both always return true.
 */
using Entities.Animation.ClipPlayer;
using Entities.Components;
using EntitiesUserFunctions.Commands.Transform;
using System;
using System.Numerics;
using Entities.Components.LiveInput;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Command to set the transform component scale to identity
    /// </summary>
    public class TransformScaleResetCommand : ICommand
    {
        private readonly TransformComponent _transformComponent;
        private readonly Vector3 _newScale;
        private readonly Vector3 _prevScale;
        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        public TransformScaleResetCommand(TransformComponent transformComponent)
        {
            _transformComponent = transformComponent ?? throw new ArgumentNullException(nameof(transformComponent));
            // Vector3.One is (1, 1, 1).
            _newScale = Vector3.One;
            // Captured at construction, so Undo restores the scale from when the command was
            // created, not from when Do ran.
            _prevScale = _transformComponent.localScale;
            // Uses the same key as the scale command, and undo shares this path.
            doPath = SerializedPropertyChange.BuildPath(_transformComponent.TotalPath, "ts");
            doValues = new object[] { _newScale };
            undoPath = doPath;
            undoValues = new object[] { _prevScale };
        }

        public bool Do()
        {
            _transformComponent.SetLocalScale(_newScale);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // Restores the captured scale even if Do was never called.
            _transformComponent.SetLocalScale(_prevScale);
            return true;
        }
    }
}
