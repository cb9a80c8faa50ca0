/*
 * Carries the property changes produced by one command to onCommandApplied handlers. The changes
 * are copied into a private list, so later edits to the passed sequence do not affect the event.
 * ToString reports the command's type and doPath.
 */
using System;
using System.Collections.Generic;
using Entities.Connection;

namespace EntitiesUserFunctions;

public class CommandEventArgs : EventArgs
{
    private readonly ICommand _command;
    public IReadOnlyList<SerializedPropertyChange> Changes => _changes;

    private readonly List<SerializedPropertyChange> _changes = new List<SerializedPropertyChange>();

    public CommandEventArgs(ICommand command, IEnumerable<SerializedPropertyChange> propertyChanges)
    {
        _command = command;
        // A null change sequence throws, while a null command is allowed and ToString handles it.
        if (propertyChanges is null)
        {
            throw new ArgumentNullException(nameof(propertyChanges));
        }
        _changes.AddRange(propertyChanges);
    }

    public override string ToString()
    {
        if (_command != null)
        {
            return $"{_command.GetType()}:{_command.doPath}";
        }

        return "Command not specified.";
    }
}
