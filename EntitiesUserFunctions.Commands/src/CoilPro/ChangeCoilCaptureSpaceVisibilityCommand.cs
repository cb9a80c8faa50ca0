/*
 * Toggles whether a CoilPro component shows its capture space, and keys that boolean on the
 * CoilPro time actions in scope so the change is also written into animation data. The constructor
 * picks the actions once. With an active clip, it takes the timeAction of each actor clip that has
 * a CoilPro layer. Without one, it takes the world's single CoilPro live action. Do and Undo set
 * the property and then call ClearAndKeyProperty on each stored action with the new or old state.
 */
using System;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components.LiveInput;
using Entities.Connection;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands.CoilPro
{
	public class ChangeCoilCaptureSpaceVisibilityCommand : ICommand
	{
		private readonly CoilProComponent _coilProComponent;
		private readonly bool _newState;
		private readonly bool _oldState;
		/// <summary>
		/// Chosen once in the constructor and reused by every Do, Redo and Undo, so clips added
		/// later are not keyed.
		/// </summary>
		private readonly TimeAction[] _coilActions;

		public string doPath { get; }
		public string undoPath { get; }

		public object[] doValues { get; private set; }

		public object[] undoValues { get; private set; }

		public ChangeCoilCaptureSpaceVisibilityCommand(CoilProComponent coilProLiveComponent, bool newState)
		{
			_coilProComponent = coilProLiveComponent;
			_newState = newState;
			_oldState = coilProLiveComponent.IsCaptureSpaceVisible;

			var world = (World)_coilProComponent.entity.world;
			
			List<TimeAction> timeActions = new List<TimeAction>();

			// If the active clip has no actor clip with a CoilPro layer, the array stays empty and
			// Do only sets the component property.
			if (world.activeClip != null)
			{
				foreach (AnimationClip animationClip in world.activeClip.GetClips())
				{
					if (animationClip is ActorClip actorClip && actorClip.HasCoilProLayer())
					{
						timeActions.Add(actorClip.GetCoilProLayer().timeAction);
					}
				}
			}
			else
			{
				// Without an active clip the live action is required, and a null result throws
				// here.
				var timeAction = world.GetCoilProLiveAction() ?? throw new Exception("CoilPro LiveAction is empty!");
				timeActions.Add(timeAction);
			}

			_coilActions = timeActions.ToArray();

			doPath = "MultiplePropertiesPrefix";
			undoPath = doPath;
		}

		public bool Do()
		{
			_coilProComponent.IsCaptureSpaceVisible = _newState;

			// ClearAndKeyProperty fills these lists, which become doValues and undoValues; each Do
			// rebuilds them, so Redo replaces them.
			List<object> doList = new List<object>();
			List<object> undoList = new List<object>();

			foreach (TimeAction timeAction in _coilActions)
			{
				timeAction.ClearAndKeyProperty(_newState,
					_coilProComponent,
					"*CoilPro*",
					nameof(CoilProComponent.IsCaptureSpaceVisible),
					doList,
					undoList,
					true);
			}

			doValues = doList.ToArray();
			undoValues = undoList.ToArray();
			return true;
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			_coilProComponent.IsCaptureSpaceVisible = _oldState;
			foreach (TimeAction timeAction in _coilActions)
			{
				// The null lists mean undo keys the old state but records nothing, so doValues and
				// undoValues stay as the last Do left them.
				timeAction.ClearAndKeyProperty(_oldState,
					_coilProComponent,
					"*CoilPro*",
					nameof(CoilProComponent.IsCaptureSpaceVisible),
					null,
					null,
					true);
			}
			return true;
		}
	}
}
