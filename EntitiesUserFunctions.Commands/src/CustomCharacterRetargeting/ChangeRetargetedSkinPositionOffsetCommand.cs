/*
 * Sets a retargeted skin's position offset with undo support. The offset in place at construction
 * is kept for Undo. UpdatePosition lets the target offset be changed and applied repeatedly, each
 * time writing into the same doValues array.
 */
using System;
using System.Numerics;
using Entities.Components.Animation;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ChangeRetargetedSkinPositionOffsetCommand : ICommand
    {
        private readonly RetargetedSkinConfigurationsComponent _component;
        private Vector3 _position;
        private Vector3 _existingPosition;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeRetargetedSkinPositionOffsetCommand(RetargetedSkinConfigurationsComponent component, Vector3 position)
        {
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _position = position;
            _existingPosition = component.PositionOffset;

            doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, "set-pos-offset");
            doValues = new object[] { _position };
            undoValues = new object[] { _existingPosition };
        }

        /// <summary>
        /// Updates doValues[0], the stored target and the component together, so a later Redo
        /// reapplies the last position given here. For example, constructed with (0,1,0) and
        /// updated to (0,2,0), Redo sets (0,2,0) and Undo returns to the original offset.
        /// </summary>
        public void UpdatePosition(Vector3 position)
        {
            doValues[0] = position;
            _position = position;
            _component.SetPositionOffset(position);
        }

        public bool Do()
        {
            _component.SetPositionOffset(_position);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _component.SetPositionOffset(_existingPosition);
            return true;
        }
    }
}
