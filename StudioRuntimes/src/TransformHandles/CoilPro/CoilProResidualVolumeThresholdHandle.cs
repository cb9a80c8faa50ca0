/*
 * Lets a handle edit a CoilPro component's residual volume threshold through the command stack:
 * the value comes from ResidualVolumeThreshold, and each update goes to a
 * ChangeCoilProResidualVolumeThresholdCommand created with the starting threshold.
 */
using Entities.Components.LiveInput;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles.CoilPro
{
	public class CoilProResidualVolumeThresholdHandle : BaseHandle<float>, IFloatChangeHandle
	{
		private readonly CoilProComponent _component;

		/// <summary>
		/// The as-cast gives null for any other command type, and UpdateValue's call then throws a
		/// NullReferenceException.
		/// </summary>
		private ChangeCoilProResidualVolumeThresholdCommand _coilProResidualVolumeThresholdCommand =>
			Command as ChangeCoilProResidualVolumeThresholdCommand;

		public CoilProResidualVolumeThresholdHandle(IStudioCommandStack commandStack, CoilProComponent coilPro) : base(
			commandStack)
		{
			_component = coilPro;
		}

		public override float GetCurrentValue()
		{
			return _component.ResidualVolumeThreshold;
		}

		protected override void UpdateValue(float newValue)
		{
			_coilProResidualVolumeThresholdCommand.Update(newValue, true);
		}

		protected override ICommand CreateCommand(float originalValue)
		{
			return new ChangeCoilProResidualVolumeThresholdCommand(_component, originalValue);
		}
	}
}
