/*
 * Sets a retargeted skin's scale-based position offset, the ScaleBasedPositionOffset value, with
 * undo support. The current value is read once in the constructor for Undo, and UpdatePosition can
 * revise the target afterwards and apply it immediately.
 */
using System;
using System.Numerics;
using Entities.Components.Animation;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ChangeRetargetedSkinScalePositionOffsetCommand : ICommand
    {
        private readonly RetargetedSkinConfigurationsComponent _component;
        private Vector3 _position;
        private Vector3 _existingPosition;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeRetargetedSkinScalePositionOffsetCommand(RetargetedSkinConfigurationsComponent component, Vector3 position)
        {
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _position = position;
            // Read here rather than in Do, so Undo goes back to the offset at construction even if
            // Do, Redo or UpdatePosition run several times.
            _existingPosition = component.ScaleBasedPositionOffset;

            doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, "set-scale-pos-offset");
            doValues = new object[] { _position };
            undoValues = new object[] { _existingPosition };
        }

        /// <summary>
        /// Changes doValues in place and sets the offset right away without going through Do.
        /// ScalePairedCustomCharacterCommand drives this through UpdateScalePositionOffset.
        /// </summary>
        public void UpdatePosition(Vector3 position)
        {
            doValues[0] = position;
            _position = position;
            _component.SetScalePositionOffset(position);
        }

        public bool Do()
        {
            _component.SetScalePositionOffset(_position);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _component.SetScalePositionOffset(_existingPosition);
            return true;
        }
    }
}
