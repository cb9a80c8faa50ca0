using System.Collections.Generic;
using Entities.Components.Reference;

namespace EntitiesUserFunctions;

/// <summary>
/// The Command Pattern for undoable actions in the WorldBuilder
/// </summary>
public interface ICommand
{
    /// <summary>
    /// Perform the action command.
    /// </summary>
    /// <returns>Returns a bool if the return state changed.</returns>
    bool Do();

    /// <summary>
    /// Reverse the command for the user.
    /// </summary>
    /// <returns>Returns a bool if the return state changed.</returns>
    bool Undo();

    /// <summary>
    /// Redo of the action
    /// </summary>
    /// <returns>Returns a bool if the return state changed.</returns>
    bool Redo();

    /// <summary>
    /// The path used for the command. 
    /// </summary>
    string doPath { get; }

    /// <summary>
    /// The path used for the undo command
    /// </summary>
    string undoPath { get; }

    /// <summary>
    /// Values for the "Do" action in a command
    /// </summary>
    object[] doValues { get; }

    /// <summary>
    /// Additional values used into the undo of a command
    /// </summary>
    object[] undoValues { get; }
}

/// <summary>
/// In cases where a reference is need to make sure the world builder has all metadata. For example:
/// create commands
/// </summary>
public interface IListenForComponentReferences
{
    /// <summary>
    /// Called by the component refs after the do and the undo of a command.
    /// For example when the command Adding an entity to the world, entities are set up in a dictionary
    /// from the component reference. To correctly have these in the undo and redo we need to store these
    /// in the command. This is called on every undo and redo of a command, to make sure metadata of the component
    /// reference is stored.
    /// 
    /// This can create a strong reference, but if done correctly with sub commands, there shouldn't be a problem
    /// with the garbage collector.
    /// An example of how to do this correctly:
    /// - A command that is generic and is used in many places, uses the sub-command that is handling the multiple
    /// interactions with component references.
    /// - The other command is specific to the scenario, and used only during that scenario, it handles user inputs
    /// then differently.
    /// </summary>
    List<IComponentReference> affectedComponentRefs { get; set; }

    /// <summary>
    /// Called after do and undo so the stored component references match the current state.
    /// </summary>
    void UpdateAffectedComponentReferences();
}
