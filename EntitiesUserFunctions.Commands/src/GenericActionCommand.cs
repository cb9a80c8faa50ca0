/*
 * Wraps three caller-supplied delegates as a command for operations that have no serialized form.
 * Do, Undo and Redo each only invoke their delegate and return false, and the path and value
 * properties throw NotSupportedException when read, so callers must not query them.
 */
namespace EntitiesUserFunctions.Commands
{
    using System;

    public class GenericActionCommand : ICommand
    {
        private readonly Action doAction;
        private readonly Action undoAction;
        private readonly Action redoAction;

        public string doPath => throw new NotSupportedException();

        public string undoPath => throw new NotSupportedException();

        public object[] doValues => throw new NotSupportedException();

        public object[] undoValues => throw new NotSupportedException();

        public GenericActionCommand(Action doAction, Action undoAction, Action redoAction)
        {
            // All three delegates are required, so a null delegate fails at construction rather
            // than at first use.
            this.doAction = doAction ?? throw new ArgumentNullException(nameof(doAction));
            this.undoAction = undoAction ?? throw new ArgumentNullException(nameof(undoAction));
            this.redoAction = redoAction ?? throw new ArgumentNullException(nameof(redoAction));
        }

        public bool Do()
        {
            doAction();
            return false;
        }

        public bool Redo()
        {
            redoAction();
            return false;
        }

        public bool Undo()
        {
            undoAction();
            return false;
        }
    }
}
