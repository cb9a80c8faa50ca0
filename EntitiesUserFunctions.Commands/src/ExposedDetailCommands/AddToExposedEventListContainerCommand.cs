/*
 * Appends a value to an exposed event list container with undo support. The do path names Add and
 * the undo path names RemoveAt, and the index to remove is worked out when Do runs.
 */
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;


namespace EntitiesUserFunctions.Commands.ExposedDetailCommands
{
	public class AddToExposedEventListContainerCommand : ICommand
	{
		private int index;

		private readonly ExposedEventListContainer exposedEventListContainer;
		private readonly object value;

		public string  doPath { get; }


		public object[] doValues { get; }

		public string undoPath { get; }

		public object[] undoValues { get; protected set; }

		public AddToExposedEventListContainerCommand(ExposedEventListContainer exposedEventListContainer, object value)
		{
			this.exposedEventListContainer = exposedEventListContainer;
			this.value = value;
			doPath   = $"{exposedEventListContainer.GetUniquePropertyTargetPath()}#{nameof(ExposedEventListContainer.Add)}";
			undoPath = $"{exposedEventListContainer.GetUniquePropertyTargetPath()}#{nameof(ExposedEventListContainer.RemoveAt)}";
			doValues = new[] { this.value };
		}

		public bool Do()
		{
			// The count before adding is the new item's index: with 3 items the value lands at 3
			// and Undo removes index 3. Redo recomputes the index from the current count.
			index = exposedEventListContainer.nestedDetails.Count;
			undoValues = new object[] { index };
			exposedEventListContainer.AddInstance(value);
			
			return true;
		}

		public bool Redo() => Do();

		public bool Undo()
		{
			exposedEventListContainer.RemoveInstanceAt(index);
			return true;
		}
	}
}
