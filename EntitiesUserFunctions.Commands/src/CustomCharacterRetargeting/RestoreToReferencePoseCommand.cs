/*
 * Returns a humanoid to its reference pose with undo support. Do snapshots the current pose into a
 * new HumanBodyPose before restoring, and Undo applies that snapshot.
 */
using System;

using Entities.Character.Humanoid;

using Entities.Components;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
	public class RestoreToReferencePoseCommand : ICommand
	{
		private readonly HumanoidComponent component;
		private HumanBodyPose currentPose;

		public string doPath { get; private set; }

		public string undoPath { get; private set; }

		public object[] doValues { get; private set; }

		public object[] undoValues { get; private set; }

		public RestoreToReferencePoseCommand(HumanoidComponent component)
		{
			this.component = component ?? throw new ArgumentNullException(nameof(component));

			doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, "ApplyPose");
		}
	
		public bool Do()
		{
			currentPose = new HumanBodyPose();
			currentPose.InitializeFromHumanoid(component);
			undoValues = new object[] { currentPose };

			component.RestoreToReferencePose();
			// Records component.referencePose as read after the restore.
			doValues = new object[] { component.referencePose };

			return true;
		}

		/// <summary>
		/// Takes no new snapshot, so Undo after Redo still returns to the pose captured by the
		/// first Do.
		/// </summary>
		public bool Redo()
		{
			component.RestoreToReferencePose();
			return true;
		}

		public bool Undo()
		{
			component.ApplyPose(currentPose);
			return true;
		}
	}
}
