namespace EntitiesUserFunctions.Interfaces;

/// <summary>
/// Special type of Command Pattern Interface, used for inputs where the value changes continuously
/// (for example a Vector3, with the input of VR Controllers). Since the game loop is 90 fps, this can
/// create a lot of commands (a UndoRedoStack item) in a very short time.
/// To avoid this, but still allow users to undo/redo this action, this interface (when implemented) is able
/// to make continuous updates within the same command.
/// </summary>
public interface ICommandContinuousUpdate : ICommand
{
    /// <summary>
    /// Perform the action command. But allows for continuous updates in the same command.
    /// </summary>
    /// <param name="newValue">As in the other command interface, the new value to be saved/set.</param>
    /// <param name="updateNewValue">Whether the command applies and stores the new value.</param>
    bool Update(object newValue, bool updateNewValue = true);
}
