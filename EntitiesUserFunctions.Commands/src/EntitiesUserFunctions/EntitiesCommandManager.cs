/*
 * Runs commands and keeps their undo and redo stacks. Do runs a command, publishes its change
 * through onCommandApplied only when the command returns true, and pushes it onto the undo stack,
 * emptying the redo stack. Undo and Redo move the top command between the two stacks whatever it
 * returns, publishing undoPath or doPath changes when it returns true. Every stack move raises
 * onUndoRedoStackUpdated.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Connection;

namespace EntitiesUserFunctions;

public class EntitiesCommandManager
{
    public event EventHandler<CommandEventArgs> onCommandApplied;
    public event EventHandler<StackUpdatedEventArgs> onUndoRedoStackUpdated;

    public readonly Stack<ICommand> undoStack = new Stack<ICommand>();

    /// <summary>
    /// With AllowUndoInitialCommand false, the bottom command stays on the stack. For example, one
    /// command gives false and two give true, so the first command pushed is never undone.
    /// </summary>
    public bool CanUndo => undoStack.Count > (AllowUndoInitialCommand ? 0 : 1);

    public readonly Stack<ICommand> redoStack = new Stack<ICommand>();

    public bool CanRedo => redoStack.Count > 0;


    public bool AllowUndoInitialCommand { get; }

    public EntitiesCommandManager(bool allowUndoInitialCommand = true)
    {
        AllowUndoInitialCommand = allowUndoInitialCommand;
    }

    /// <summary>
    /// When canUndoCommand is false, the change is still published, but the command is not stacked,
    /// the redo stack is kept and no stack event fires.
    /// </summary>
    public void Do(ICommand command, bool canUndoCommand = true)
    {
        if (command.Do())
        {
            RaiseSerializedPropertyChange(command.doPath, command.doValues, command);
        }

        if (canUndoCommand)
        {
            undoStack.Push(command);
            bool isCleared = ClearRedoStackIfNotEmpty();
            onUndoRedoStackUpdated?.Invoke(this, new StackUpdatedEventArgs(command, isUndoable:true, redoStackCleared:isCleared));
        }
    }

    private bool ClearRedoStackIfNotEmpty()
    {
        if (redoStack.Count == 0) return false;

        redoStack.Clear();
        return true;
    }

    public void Undo()
    {
        if (!CanUndo) return;
        // Peek runs before Pop, so if the command throws it stays on the undo stack and the redo
        // stack is unchanged.
        ICommand command = undoStack.Peek();
        if (command.Undo())
        {
            RaiseSerializedPropertyChange(command.undoPath, command.undoValues, command);
        }
        redoStack.Push(command);
        undoStack.Pop();
        onUndoRedoStackUpdated?.Invoke(this, new StackUpdatedEventArgs(command, isRedoable: true));
    }

    public void Redo()
    {
        if (!CanRedo) return;
        ICommand command = redoStack.Peek();
        if (command.Redo())
        {
            RaiseSerializedPropertyChange(command.doPath, command.doValues, command);
        }
        undoStack.Push(command);
        redoStack.Pop();
        onUndoRedoStackUpdated?.Invoke(this, new StackUpdatedEventArgs(command,isUndoable:true));
    }

    /// <summary>
    /// The path "MultiplePropertiesPrefix" marks values as flat pairs of a path and its object
    /// array, as bundles produce them. For example, ["a", [1], "b", [2]] yields two changes. Nested
    /// bundles are expanded recursively, and with an odd length the last element is ignored by the
    /// integer division.
    /// </summary>
    public virtual void RaiseSerializedPropertyChange(string path, object[] values, ICommand command)
    {
        List<SerializedPropertyChange> changes = new List<SerializedPropertyChange>();
        if (path.Equals("MultiplePropertiesPrefix"))
        {
            for (int i = 0; i < values.Length / 2; i++)
            {
                // The "as" casts yield null for elements of the wrong type rather than throwing.
                string multiPath = values[i * 2] as string;
                object[] multiValues = values[i * 2 + 1] as object[];
                PopulateSerializedPropertyChanges(changes, multiPath, multiValues);
            }
        }
        else
        {
            // Each change is created with Guid.Empty.
            changes.Add(new SerializedPropertyChange(path, values, Guid.Empty));
        }

        onCommandApplied?.Invoke(this, new CommandEventArgs(command, changes));
    }

    private void PopulateSerializedPropertyChanges(List<SerializedPropertyChange> changes, string path,
        object[] values)
    {
        if (path.Equals("MultiplePropertiesPrefix"))
        {
            for (int i = 0; i < values.Length / 2; i++)
            {
                string multiPath = values[i * 2] as string;
                object[] multiValues = values[i * 2 + 1] as object[];
                PopulateSerializedPropertyChanges(changes, multiPath, multiValues);
            }

            return;
        }

        changes.Add(new SerializedPropertyChange(path, values, Guid.Empty));
    }
}
