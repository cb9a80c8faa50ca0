using System;

using Entities;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;

namespace EntitiesUserFunctions.Commands
{
  /// <summary>
  /// Does and undoes the creation of the object.
  /// </summary>
  public class CreateConstraintCommand : ICommand
  {
    /// <summary>
    /// Adds a constraint of the given type to an action; redo and undo reinsert or remove the
    /// stored container.
    /// </summary>
    private BaseAction _action;

    private Type _type;

    private Guid _actionguid;

    private Guid _constraintguid;

    private ConstraintContainer _container;

    public string doPath { get; }

    public string undoPath { get; }

    public object[] doValues { get; }

    public object[] undoValues { get; }

    /// <summary>
    /// Creates a Command that will result in the creation of a new constraint on the given action.
    /// </summary>
    /// <param name="action">The action the constraint is added to</param>
    /// <param name="type">The constraint type to be created</param>
    public CreateConstraintCommand(BaseAction action, Type type)
    {
      _action = action;

      // Reads action.guid, so a null action throws here at construction.
      _actionguid = _action.guid;

      _type = type;
    }

    public bool Do()
    {
      if (!_type.IsSubclassOf(typeof(BaseConstraint)))
      {
        throw new Exception("Type must be subclass of BaseConstraint");
      }

      // The type needs a public parameterless constructor.
      BaseConstraint constraint = Activator.CreateInstance(_type) as BaseConstraint;

      _constraintguid = constraint.guid;

      _action.AddConstraint(constraint);

      // The container is looked up after adding, because Redo and Undo work on the container, not
      // the constraint.
      _container = _action.GetConstraintContainerById(_constraintguid);

      return false;
    }

    public bool Redo()
    {
      _action.baseConstraints.InsertConstraintContainer(_container, -1);
      return false;
    }

    public bool Undo()
    {
      _action.baseConstraints.RemoveConstraintContainer(_container);
      return false;
    }
  }
}
