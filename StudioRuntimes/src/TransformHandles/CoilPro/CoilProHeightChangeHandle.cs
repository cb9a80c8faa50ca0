/*
 * Lets a handle edit a CoilPro component's custom height through the command stack: the value is
 * read from CustomHeight, and each new height goes into one ChangeCoilProCustomHeightCommand built
 * from the starting height.
 */
using Entities.Components.LiveInput;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles.CoilPro
{
    public class CoilProHeightChangeHandle : BaseHandle<float>, IFloatChangeHandle
    {
        private readonly CoilProComponent _component;

        /// <summary>
        /// Null unless Command holds a ChangeCoilProCustomHeightCommand, so UpdateValue throws a
        /// NullReferenceException if no such command is held.
        /// </summary>
        private ChangeCoilProCustomHeightCommand _coilProHeightCommand => Command as ChangeCoilProCustomHeightCommand;

        public CoilProHeightChangeHandle(IStudioCommandStack commandStack, CoilProComponent coilPro) : base(commandStack)
        {
            _component = coilPro;
        }

        public override float GetCurrentValue()
        {
            return _component.CustomHeight;
        }

        protected override void UpdateValue(float newValue)
        {
            _coilProHeightCommand.Update(newValue, true);
        }

        protected override ICommand CreateCommand(float originalValue)
        {
            return new ChangeCoilProCustomHeightCommand(_component, originalValue);
        }
    }
}
