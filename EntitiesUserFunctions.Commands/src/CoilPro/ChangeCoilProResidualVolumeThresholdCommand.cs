/*
 * Changes a CoilPro component's residual volume threshold as one undo step that can absorb a
 * stream of intermediate values. Update writes each value to the component and into doValues[0],
 * so Redo replays the last value, while undoValues keeps the threshold read at construction. Both
 * paths stay null.
 */
using System;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.CoilPro;

public class ChangeCoilProResidualVolumeThresholdCommand : ICommandContinuousUpdate
{
    private readonly Entities.Components.LiveInput.CoilProComponent _coilProComponent;
    public string doPath { get; }
    public string undoPath { get; }
    public object[] doValues { get; private set; }
    public object[] undoValues { get; private set; }

    public ChangeCoilProResidualVolumeThresholdCommand(
        Entities.Components.LiveInput.CoilProComponent coilProComponent,
        float newThreshold)
    {
        _coilProComponent = coilProComponent ??
                            throw new ArgumentNullException(nameof(coilProComponent));

        doValues = new object[] { newThreshold };
        undoValues = new object[] { coilProComponent.ResidualVolumeThreshold };
    }


    public bool Do()
    {
        // The unboxing cast requires a boxed float; any other type throws InvalidCastException.
        _coilProComponent.ResidualVolumeThreshold = (float)doValues[0];
        return false;
    }

    public bool Redo()
    {
        return Do();
    }

    public bool Undo()
    {
        _coilProComponent.ResidualVolumeThreshold = (float)undoValues[0];
        return false;
    }

    public bool Update(object newValue, bool updateNewValue = true)
    {
        // With updateNewValue false, nothing is applied or stored, and the call still returns
        // true.
        if (!updateNewValue) return true;
        _coilProComponent.ResidualVolumeThreshold = (float)newValue;
        doValues[0] = newValue;
        return true;
    }
}
