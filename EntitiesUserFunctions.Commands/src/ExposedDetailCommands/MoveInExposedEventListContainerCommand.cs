/*
 * Moves an entry inside an exposed event list container from one index to another with undo
 * support; both directions use the Move path with the indices swapped.
 */
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;

namespace EntitiesUserFunctions.Commands.ExposedDetailCommands
{
	public class MoveInExposedEventListContainerCommand : ICommand
	{
		private readonly ExposedEventListContainer exposedEventListContainer;
		private readonly int fromValue;
		private readonly int toValue;
		
		public string  doPath { get; }

		public string undoPath { get; }
		
		public object[] doValues { get; }

		public object[] undoValues { get; protected set; }

		public MoveInExposedEventListContainerCommand(ExposedEventListContainer exposedEventListContainer, int fromValue, int toValue)
		{
			this.exposedEventListContainer = exposedEventListContainer;
			this.fromValue = fromValue;
			this.toValue = toValue;
			
			doPath   = undoPath = $"{exposedEventListContainer.GetUniquePropertyTargetPath()}#{nameof(ExposedEventListContainer.Move)}";

			doValues = new object[] { this.fromValue, this.toValue };
			// Undo reverses the move, so a move from 1 to 4 is undone by moving from 4 back to 1.
			// The indices are fixed at construction, so Redo repeats the same move.
			undoValues = new object[] { this.toValue, this.fromValue };
		}

		public bool Do()
		{
			exposedEventListContainer.Move(fromValue, toValue);

			return true;
		}

		public bool Redo() => Do();

		public bool Undo()
		{
			exposedEventListContainer.Move(toValue, fromValue);
			
			return true;
		}
	}
}
