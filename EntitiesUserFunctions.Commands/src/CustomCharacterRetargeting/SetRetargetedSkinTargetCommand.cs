/*
 * Points a retargeted skin source at a different animatable target, or at none, with undo support.
 * The previous target is read from source.target.component at construction and restored by Undo.
 */
using System;
using Entities.Components.Animation;

using Entities.Connection;
using static Entities.Persistence.World;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
	public class SetRetargetedSkinTargetCommand : ICommand
	{
		private readonly RetargetedSkinSourceComponent source;
		private readonly AnimatableComponent target;
		private AnimatableComponent existingTarget;

		public string doPath { get; private set; }

		public string undoPath { get; private set; }

		public object[] doValues { get; private set; }

		public object[] undoValues { get; private set; }

		public SetRetargetedSkinTargetCommand(RetargetedSkinSourceComponent source, AnimatableComponent target)
		{
			this.source = source ?? throw new ArgumentNullException(nameof(source));
			// Target may be null to clear the link; only source is null-checked.
			this.target = target;
			existingTarget = source.target.component;

			doPath = undoPath = SerializedPropertyChange.BuildPath(source.TotalPath, "set-target");
			// A null target still yields a one-element array holding null, so doValues and
			// undoValues keep the same shape. Otherwise the guid is wrapped in a ComponentGuid.
			doValues = target is null ? new object[1] : new object[] { new ComponentGuid(target.guid) };
			undoValues = existingTarget is null ? new object[1] : new object[] { new ComponentGuid(existingTarget.guid) };
		}

		public bool Do()
		{
            source.SetTarget(target);
			return true;
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			source.SetTarget(existingTarget);
			return true;
		}
	}
}
