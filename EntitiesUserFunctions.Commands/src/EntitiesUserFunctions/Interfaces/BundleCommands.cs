/*
 * Combines child commands into one undo entry. A subclass's Do runs children through the protected
 * Do(command), which stores each child that reports a change as a path and values pair in
 * doValues. Because the bundle reports "MultiplePropertiesPrefix", the manager splits those pairs
 * into separate changes. Undo walks the children in reverse and Redo replays them in order, each
 * rebuilding its own value list. The ICommand members are explicit, so subclasses see the
 * protected lists under the same names.
 */
using System.Collections.Generic;

namespace EntitiesUserFunctions.Interfaces
{
    public abstract class BundleCommands : ICommand
    {
        protected readonly List<ICommand> Commands = new List<ICommand>();
        protected readonly List<object> doValues = new List<object>();
        protected readonly List<object> undoValues = new List<object>();
        
        protected abstract void Do();

        string ICommand.doPath => "MultiplePropertiesPrefix";
        string ICommand.undoPath => "MultiplePropertiesPrefix";
        object[] ICommand.doValues => doValues.ToArray();
        object[] ICommand.undoValues => undoValues.ToArray();

        bool ICommand.Do()
        {
            Do();
            // The bundle reports a change only when at least one child did.
            return doValues.Count > 0;
        }

        bool ICommand.Redo()
        {
            // The list is cleared first so that pairs from an earlier Do or Redo are not published
            // again.
            doValues.Clear();
            foreach (ICommand command in Commands)
            {
                if (command.Redo())
                {
                    doValues.Add(command.doPath);
                    doValues.Add(command.doValues);
                }
            }

            return doValues.Count > 0;
        }

        bool ICommand.Undo()
        {
            undoValues.Clear();
            Undo();
            return undoValues.Count > 0;
        }

        /// <summary>
        /// With addCommand false the child runs but is not kept, so it takes no part in Undo or
        /// Redo.
        /// </summary>
        protected ICommand Do(ICommand command, bool addCommand = true)
        {
            if (command.Do())
            {
                doValues.Add(command.doPath);
                doValues.Add(command.doValues);
            }

            if (addCommand)
                Commands.Add(command);
            return command;
        }

        protected void Undo(ICommand command)
        {
            if (command.Undo())
            {
                undoValues.Add(command.undoPath);
                undoValues.Add(command.undoValues);
            }
        }
    
        /// <summary>
        /// Children are undone last to first, so later changes are reverted before the earlier ones
        /// they may depend on.
        /// </summary>
        protected virtual void Undo()
        {
            for (int i = Commands.Count - 1; i >= 0; i--)
            {
                ICommand command = Commands[i];
                Undo(command);
            }
        }
    }
}
