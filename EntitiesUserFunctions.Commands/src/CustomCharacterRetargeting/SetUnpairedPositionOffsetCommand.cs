/*
 * Sets the position offset of an unpaired retargeted skin with undo support. It follows the same
 * pattern as the paired offset commands: the previous offset is captured in the constructor, and
 * UpdateOffset applies and records a revised offset immediately.
 */
using System;
using System.Numerics;
using Entities.Components.Animation;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class SetUnpairedPositionOffsetCommand : ICommand
    {
        private readonly UnpairedRetargetedSkinOffsetComponent _component;
        /// <summary>
        /// Readonly and taken at construction, so no Do, Redo or UpdateOffset call changes what
        /// Undo restores.
        /// </summary>
        private readonly Vector3 _previousOffset;
        private Vector3 _offset;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public SetUnpairedPositionOffsetCommand(UnpairedRetargetedSkinOffsetComponent component, Vector3 offset)
        {
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _offset = offset;
            _previousOffset = component.Offset;

            // Uses the same set-pos-offset suffix as ChangeRetargetedSkinPositionOffsetCommand,
            // but under this component's TotalPath.
            doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, "set-pos-offset");
            doValues = new object[] {_offset};
            undoValues = new object[] { _previousOffset };
        }

        public void UpdateOffset(Vector3 offset)
        {
            doValues[0] = offset;
            _offset = offset;
            _component.SetPositionOffset(offset);
        }

        public bool Do()
        {
            _component.SetPositionOffset(_offset);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _component.SetPositionOffset(_previousOffset);
            return true;
        }
    }
}
