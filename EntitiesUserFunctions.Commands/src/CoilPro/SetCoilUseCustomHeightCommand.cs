/*
 * Switches whether a CoilPro component uses its custom height. Both paths name the component's
 * Coil_SetUseCustomHeight entry, and the value arrays hold the new state and the state read at
 * construction.
 */
using Entities.Components.LiveInput;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.CoilPro;

public class SetCoilUseCustomHeightCommand : ICommand
{
    private readonly CoilProComponent _coilProComponent;

    private readonly bool _prevState;
    private readonly bool _newState;

    public string doPath { get; }
    public string undoPath { get; }

    public object[] doValues { get; }
    public object[] undoValues { get; }

    public SetCoilUseCustomHeightCommand(CoilProComponent coilProComponent, bool newState)
    {
        // There is no null check, so a null component fails on the next line with
        // NullReferenceException.
        _coilProComponent = coilProComponent;
        _prevState = coilProComponent.UseCustomHeight;
        _newState = newState;

        doPath = SerializedPropertyChange.BuildPath(_coilProComponent.TotalPath, "Coil_SetUseCustomHeight");
        doValues = new object[] { _newState };

        undoPath = doPath;
        undoValues = new object[] { _prevState };
    }

    public bool Do()
    {
        _coilProComponent.SetUseCustomHeight(_newState);
        // Always reports true, even when the state is unchanged.
        return true;
    }

    public bool Undo()
    {
        _coilProComponent.SetUseCustomHeight(_prevState);
        return true;
    }

    public bool Redo()
    {
        return Do();
    }
}
