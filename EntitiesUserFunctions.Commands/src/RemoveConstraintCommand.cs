/*
 * Removes a constraint from an action by guid, and on undo puts its container back where it was.
 * Do and Redo each capture the constraint's container and its index before removing it. Undo
 * reinserts that container at the captured index, so it relies on a prior Do or Redo.
 */
using System;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;

namespace EntitiesUserFunctions.Commands
{
    public class RemoveConstraintCommand : ICommand
    {
        BaseAction _action;
        BaseConstraint _constraint;

        int _constraintcontainerindex;

        Guid _actionguid;
        Guid _constraintguid;
        ConstraintContainer _constraintcontainer;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; }

        public object[] undoValues { get; }

        public RemoveConstraintCommand(BaseConstraint baseConstraint, BaseAction baseAction)
        {
            _action = baseAction;
            _constraint = baseConstraint;
            // Only the guids are used by Do, Redo and Undo to find the constraint; the stored
            // objects serve to obtain them.
            _actionguid = _action.guid;
            _constraintguid = baseConstraint.guid;
        }

        public RemoveConstraintCommand(Guid ConstraintGuid, Guid ActionGuid)
        {
            _constraintguid = ConstraintGuid;
            _actionguid = ActionGuid;
            throw new NotImplementedException("new RemoveConstraintCommand with guid not implemented");
        }

        public bool Do()
        {
            // The container and its index are read before removal, since neither can be found by
            // guid afterwards; Undo needs both to restore the original position.
            _constraintcontainer = _action.GetConstraintContainerById(_constraintguid);
            _constraintcontainerindex = _action.baseConstraints.IndexOfConstraint(_constraintguid);
            _action.RemoveConstraint(_constraintguid);
            return false;
        }

        public bool Redo()
        {
            _constraintcontainer = _action.GetConstraintContainerById(_constraintguid);
            _constraintcontainerindex = _action.baseConstraints.IndexOfConstraint(_constraintguid);
            _action.RemoveConstraint(_constraintguid);
            return false;
        }

        public bool Undo()
        {
            // Reinsertion at the saved index keeps the constraint's order among the action's other
            // containers.
            _action.baseConstraints.InsertConstraintContainer(_constraintcontainer, _constraintcontainerindex);

            return false;
        }

    }
}
