/*
 * Payload of onUndoRedoStackUpdated naming the command that moved and flags describing the move,
 * all false unless passed. EntitiesCommandManager sets IsUndoable on Do and Redo, IsRedoable on
 * Undo, and RedoStackCleared when Do emptied the redo stack.
 */
using System;

namespace EntitiesUserFunctions;

public class StackUpdatedEventArgs : EventArgs
{
    public ICommand CommandUpdated { get; }

    public bool IsUndoable { get; }

    public bool IsRedoable { get; }

    public bool UndoStackCleared { get; }

    public bool RedoStackCleared { get; }

    public StackUpdatedEventArgs(ICommand commandUpdated, bool isUndoable = false, bool isRedoable = false,
        bool undoStackCleared = false, bool redoStackCleared = false)
    {
        CommandUpdated = commandUpdated;
        IsUndoable = isUndoable;
        IsRedoable = isRedoable;
        UndoStackCleared = undoStackCleared;
        RedoStackCleared = redoStackCleared;
    }
}
