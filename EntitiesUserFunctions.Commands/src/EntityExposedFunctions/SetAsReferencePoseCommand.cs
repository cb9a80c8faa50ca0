/*
 * Makes a humanoid's current pose its reference pose with undo support. The constructor fills a
 * new HumanBodyPose from the existing reference pose, and Do calls SetAsReferencePose and records
 * the result the same way. Undo and Redo assign these stored poses to referencePose instead of
 * recomputing them.
 */
using Entities.Components;

using Entities.Connection;

using Entities.Character.Humanoid;

namespace EntitiesUserFunctions.Commands.EntityExposedFunctions
{
	public class SetAsReferencePoseCommand : ICommand
	{
		private HumanoidComponent humanoidComponent;

		private HumanBodyPose oldReferencePose;
		private HumanBodyPose newReferencePose;

		public string doPath { get; }

		public string undoPath { get; }

		public object[] doValues { get; private set; }

		public object[] undoValues { get; }
		public SetAsReferencePoseCommand(HumanoidComponent humanoidComponent)
		{
			this.humanoidComponent = humanoidComponent;
			doPath = undoPath = SerializedPropertyChange.BuildPath(new[]
				{ humanoidComponent.TotalPath, "ReferencePose" });
			
			// Filled through CopyFrom into a new HumanBodyPose rather than keeping the component's
			// own instance.
			oldReferencePose = new HumanBodyPose();
			oldReferencePose.CopyFrom(humanoidComponent.referencePose);
			
			undoValues = new object[] { oldReferencePose };
		}

		public bool Do()
		{
			if (humanoidComponent == null)
				return false;

			humanoidComponent.SetAsReferencePose();
			
			newReferencePose = new HumanBodyPose();
			newReferencePose.CopyFrom(humanoidComponent.referencePose);
			
			doValues = new object[] { newReferencePose };
			
			return true;
		}

		public bool Undo()
		{
			if (humanoidComponent == null)
				return false;

			humanoidComponent.referencePose = oldReferencePose;
			
			return true;
		}

		public bool Redo()
		{
			if (humanoidComponent == null)
				return false;

			// Uses the pose recorded by the first Do, since newReferencePose is only set there.
			humanoidComponent.referencePose = newReferencePose;
			
			return true;
		}
	}
}
