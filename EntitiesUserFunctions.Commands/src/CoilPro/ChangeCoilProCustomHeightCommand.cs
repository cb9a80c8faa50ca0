/*
 * Changes a CoilPro component's custom height with undo support, and lets the new height be
 * revised after construction through Update. The previous height is read once in the constructor,
 * so Undo always returns to the value held before the command was created.
 */
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components.LiveInput;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.CoilPro
{
	public class ChangeCoilProCustomHeightCommand : ICommandContinuousUpdate
	{
		private readonly CoilProComponent _coilProLiveComponent;
		
		private float _coilProHeight;
		private float _prevCustomHeight;
		
		public string doPath { get; private set; }

		public string undoPath { get; private set; }

		public object[] doValues { get; private set; }
		
		public object[] undoValues { get; private set; }

		public ChangeCoilProCustomHeightCommand(CoilProComponent coilProLiveComponent, float newHeight)
		{
			this._coilProLiveComponent = coilProLiveComponent;
	
			_coilProHeight = newHeight;
			_prevCustomHeight = coilProLiveComponent.CustomHeight;

			doPath = Entities.Connection.SerializedPropertyChange.BuildPath(new[]
				{ _coilProLiveComponent.TotalPath, "Coil_ChangeHeight" });
			doValues = new object[] { newHeight };
			
			undoPath = doPath;
			undoValues = new object[]{ _prevCustomHeight };
		}

		public bool Do()
		{
			_coilProLiveComponent.SetCustomHeight(_coilProHeight);
			
			return true;
		}
		
		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			_coilProLiveComponent.SetCustomHeight(_prevCustomHeight);

			return true;
		}

		/// <summary>
		/// With updateNewValue false, nothing changes and true is returned. Otherwise the height is
		/// applied and then read back from CustomHeight, so Redo and doValues[0] use what the
		/// component holds after SetCustomHeight rather than the raw argument. newValue must be a
		/// boxed float or the cast throws.
		/// </summary>
		public bool Update(object newValue, bool updateNewValue = true)
		{
			if (!updateNewValue)
				return true;

			_coilProLiveComponent.SetCustomHeight((float)newValue);
			
			_coilProHeight = _coilProLiveComponent.CustomHeight;
			
			doValues[0] = _coilProLiveComponent.CustomHeight;
			
			return true;
		}
	}
}
