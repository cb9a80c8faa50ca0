using Entities;
using Entities.Components;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{
  /// <summary>
  /// Keeps the target component, path and root entity; Do, Redo and Undo change nothing and return
  /// false.
  /// </summary>
  public class CreateRelationshipForCurrentValueCommand : ICommand
  {
    private EntityComponent _component;
    private string _localPath;
    private string _fullpath;
    private Entity _rootentity;

    public string doPath { get; }

    public string undoPath { get; }

    public object[] doValues { get; }

    public object[] undoValues { get; }

    /// <summary>
    /// Creates a Command for a relationship on the current value of a property of the target component.
    /// </summary>
    /// <param name="component">The target component</param>
    /// <param name="localPath">The localpath on the target. Must be a floattype</param>
    public CreateRelationshipForCurrentValueCommand(EntityComponent component, string localPath)
    {
      _component = component;
      // Throws if the component has no entity.
      _rootentity = component.entity.root;
      _localPath = localPath;
    }

    public bool Do()
    {
      return false;
    }

    public bool Redo()
    {
      return false;
    }

    public bool Undo()
    {
      return false;
    }
  }
}
