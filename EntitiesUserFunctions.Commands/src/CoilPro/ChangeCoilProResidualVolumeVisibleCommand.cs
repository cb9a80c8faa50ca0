/*
 * Toggles whether a CoilPro component shows its residual volume. The new state and the state at
 * construction sit in the value arrays that Do and Undo read. Paths stay null and both methods
 * return false.
 */
using System;

namespace EntitiesUserFunctions.Commands.CoilPro;

public class ChangeCoilProResidualVolumeVisibleCommand : ICommand
{
    private readonly Entities.Components.LiveInput.CoilProComponent _coilProComponent;
    public string doPath { get; }
    public string undoPath { get; }
    public object[] doValues { get; private set; }
    public object[] undoValues { get; private set; }

    public ChangeCoilProResidualVolumeVisibleCommand(
        Entities.Components.LiveInput.CoilProComponent coilProComponent,
        bool newRecordState)
    {
        _coilProComponent = coilProComponent ??
                            throw new ArgumentNullException(nameof(coilProComponent));

        doValues = new object[] { newRecordState };
        // The state is captured here, so Undo restores the value from construction time, not the
        // one before Do.
        undoValues = new object[] { coilProComponent.IsResidualVolumeVisible };
    }

    public bool Do()
    {
        _coilProComponent.IsResidualVolumeVisible = (bool)doValues[0];
        return false;
    }

    public bool Redo()
    {
        return Do();
    }

    public bool Undo()
    {
        _coilProComponent.IsResidualVolumeVisible = (bool)undoValues[0];
        return false;
    }
}
