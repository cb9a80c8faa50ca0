/*
 * Removes the entry at a given index from an exposed event list container and keeps its value, so
 * Undo can insert it back at the same index. The do path names RemoveAt and the undo path
 * InsertAt.
 */
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;

namespace EntitiesUserFunctions.Commands.ExposedDetailCommands
{
	public class RemoveFromExposedEventListContainerCommand : ICommand
	{
		private readonly ExposedEventListContainer exposedEventListContainer;
		
		private readonly int value;
		
		private object removedObject;

		public string doPath { get; }

		public string undoPath { get; }

		public object[] doValues { get; }

		public object[] undoValues { get; protected set; }

		public RemoveFromExposedEventListContainerCommand(ExposedEventListContainer exposedEventListContainer, int value)
		{
			this.exposedEventListContainer = exposedEventListContainer;
			this.value = value;
			doPath   = $"{exposedEventListContainer.GetUniquePropertyTargetPath()}#{nameof(ExposedEventListContainer.RemoveAt)}";
			undoPath = $"{exposedEventListContainer.GetUniquePropertyTargetPath()}#{nameof(ExposedEventListContainer.InsertAt)}";
			
			doValues = new object[] { this.value };
		}

		public bool Do()
		{
			// Read before removal because the entry is gone afterwards. Redo reads it again, and
			// undoValues carry both the index and the removed value for the InsertAt path.
			removedObject = exposedEventListContainer.nestedDetails[value].GetValue();
			
			undoValues = new object[]{value, removedObject};
			
			exposedEventListContainer.RemoveInstanceAt(value);
			
			return true;
		}

		public bool Redo() => Do();

		public bool Undo()
		{
			exposedEventListContainer.InsertInstanceAt(value, removedObject);
			
			return true;
		}
	}
}
