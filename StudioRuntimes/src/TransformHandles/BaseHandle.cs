/*
 * Base for editor handles that change a value continuously and record the whole edit as one
 * undoable command. InitiateContinuousUpdates saves the current value and builds the command.
 * UpdateContinuous applies each new value through the subclass UpdateValue, opening a session
 * first if none is open. Commit pushes the command only when the value changed, and Cancel writes
 * the saved value back; both clear Command, which ends the session.
 */
using System;
using System.Collections.Generic;
using EntitiesUserFunctions;

namespace StudioRuntimes.TransformHandles {
    public abstract class BaseHandle<T> : IHandle<T>
    {
        /// <summary>
        /// Default comparer for T, used by HasValueChanged to compare the saved value with the live
        /// one.
        /// </summary>
        private readonly EqualityComparer<T> _equalityComparer = EqualityComparer<T>.Default;
        private readonly IStudioCommandStack _commandStack;

        /// <summary>
        /// Non-null only between the start of a session and Commit or Cancel; subclasses cast it to
        /// their concrete command type.
        /// </summary>
        protected ICommand Command;
        protected T OriginalValue;

        public BaseHandle(IStudioCommandStack commandStack)
        {
            _commandStack = commandStack ?? throw new ArgumentNullException(nameof(commandStack));
        }

        public abstract T GetCurrentValue();
        protected abstract void UpdateValue( T newValue );
        protected abstract ICommand CreateCommand(T originalValue);

        public void Cancel()
        {
            this.UpdateValue(OriginalValue);
            this.Command = null;
        }

        public virtual void Commit()
        {
            if (Command == null)
            {
                throw new System.InvalidOperationException("You must call InitiateContinuousUpdates before a value can be committed.");
            }

            // A drag that ends on its starting value adds nothing to the stack, although the
            // command is still discarded.
            if (HasValueChanged())
            {
                this._commandStack.Do(Command, true);
            }
            this.Command = null;
        }

        public void InitiateContinuousUpdates()
        {
            OriginalValue = GetCurrentValue();
            Command = CreateCommand(OriginalValue);
        }

        public void UpdateContinuous(T newValue)
        {
            if (Command == null)
            {
                InitiateContinuousUpdates();
            }

            UpdateValue(newValue);
        }

        public bool HasValueChanged()
        {
            return !this._equalityComparer.Equals(OriginalValue, GetCurrentValue());
        }
    }
}
