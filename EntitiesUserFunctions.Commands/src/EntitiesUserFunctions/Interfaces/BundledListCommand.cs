/*
 * Bundles a caller-supplied list of commands. Do runs each command in list order and records it in
 * the base list for undo and redo. The caller's list is kept by reference, not copied.
 */
using System.Collections.Generic;

namespace EntitiesUserFunctions.Interfaces
{
    public class BundledListCommand : BundleCommands
    {
        private readonly List<ICommand> _commands;

        public BundledListCommand(List<ICommand> commands)
        {
            _commands = commands;
        }

        protected override void Do()
        {
            foreach (ICommand command in _commands)
            {
                Do(command);
            }
        }
    }
}
