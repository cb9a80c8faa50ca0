/*
 * Sets the value of a single exposed leaf with undo support. For leaves that refer to an entity,
 * component, clip or action, the old and new values are kept as id strings rather than as objects;
 * other leaves keep the raw values. Do and Redo both apply the new value and Undo the old one, all
 * through SetValue.
 */
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;
using Entities.Components;
using Entities.Components.Reference;

namespace EntitiesUserFunctions.Commands.ExposedDetailCommands
{
	public class SetExposedPropertyCommand : ICommand
	{
		private object oldValue;
		private object newValue;

		private ExposedLeaf exposedPropertyContainer;

		public string doPath { get; }

		public string undoPath { get; }

		public object[] doValues { get; }

		public object[] undoValues { get; }

		public SetExposedPropertyCommand(ExposedLeaf exposedPropertyContainer, object newValue)
		{
			this.exposedPropertyContainer = exposedPropertyContainer;

			// The explicit casts throw if newValue is not of the expected type, and a null
			// newValue gives a null id through the ?. operator. Do and Undo hand these same id
			// strings to SetValue.
			switch (exposedPropertyContainer)
			{
				case ExposedEntityReference reference:
					oldValue = ((EntityReference)reference.GetValue()).entityId.ToString();
					this.newValue = ((Entity)newValue)?.guid.ToString();
					break;
				case ExposedComponentReference componentReference:
					oldValue = ((IComponentReference)componentReference.GetValue()).ComponentID.ToString();
					this.newValue = ((EntityComponent)newValue)?.guid.ToString();
					break;
				case ExposedClipReference clipReference:
					oldValue = ((ClipReference)clipReference.GetValue()).clipId.ToString();
					this.newValue = ((AnimationClip)newValue)?.guid.ToString();
					break;
				case ExposedActionReference actionReference:
					oldValue = ((IActionReference)actionReference.GetValue()).GetActionID().ToString();
					this.newValue = ((BaseAction)newValue)?.guid.ToString();
					break;
				default:
					oldValue = exposedPropertyContainer.GetValue();
					this.newValue = newValue;
					break;
			}

			// Do and undo share the leaf's unique target path and differ only in their one-element
			// value arrays.
			doPath   = undoPath = exposedPropertyContainer.GetUniquePropertyTargetPath();

			doValues = new[] { this.newValue };

			undoValues = new[] { oldValue };
		}

		public bool Do()
		{
			exposedPropertyContainer.SetValue(newValue);

			return true;
		}

		public bool Redo()
		{
			exposedPropertyContainer.SetValue(newValue);

			return true;
		}

		public bool Undo()
		{
			exposedPropertyContainer.SetValue(oldValue);

			return true;
		}
	}
}
