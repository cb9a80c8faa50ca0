/*
 * Wraps an ICommand together with its type name, creation time, undo and redo flags, and an Action
 * to run. Equality and hash code both defer to the wrapped command, so two wrappers around the
 * same command match. Ordering uses the creation time, and UpdateValues lets a holder change the
 * flags and the action after creation.
 */
using System;
using EntitiesUserFunctions;

namespace StudioRuntimes {
    public class StudioSceneCommand : IComparable<StudioSceneCommand>, IEquatable<StudioSceneCommand> {
        public string CommandName { get; }
        private readonly ICommand _command;
        public DateTime Timestamp { get; }
        public bool IsUndoable { get; private set; }
        public bool IsRedoable { get; private set; }
        public Action Action { get; private set; }

        public StudioSceneCommand(ICommand command, bool isUndoable, bool isRedoable, Action action) {
            _command = command ?? throw new ArgumentNullException(nameof(command));
            // CommandName and Timestamp are set before the check below because ToString, which
            // builds that exception's message, reads both.
            CommandName = _command.GetType().Name;
            Timestamp = DateTime.Now;
            // A command that is neither undoable nor redoable is rejected, and so is a null
            // action.
            if (!isUndoable && !isRedoable) {
                throw new InvalidOperationException($"{this} needs to be either undoable or redoable");
            }
            IsUndoable = isUndoable;
            IsRedoable = isRedoable;
            Action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public void UpdateValues(bool isUndoable, bool isRedoable, Action stackAction) {
            IsUndoable = isUndoable;
            IsRedoable = isRedoable;
            Action = stackAction;
        }

        public override string ToString() {
            return string.Format("{0} @ {1}", CommandName, Timestamp);
        }

        public override int GetHashCode() {
            return _command.GetHashCode();
        }

        public override bool Equals(object obj) {
            if (obj is StudioSceneCommand command) {
                return Equals(command);
            }
            // Also accepts a bare ICommand, so a wrapper compares equal to the command it wraps.
            return obj is ICommand iCommand && Equals(iCommand);
        }

        public bool Equals(StudioSceneCommand other) {
            return _command.Equals(other._command);
        }
        public bool Equals(ICommand command) {
            return _command?.Equals(command) ?? false;
        }
        /// <summary>
        /// The same wrapped command gives 0; otherwise the later Timestamp sorts higher. Two
        /// different commands with equal timestamps return -1 from either side.
        /// </summary>
        public int CompareTo(StudioSceneCommand other) {
            if (Equals(other)){
                return 0;
            }
            return Timestamp > other.Timestamp ? 1 : -1;
        }

        public static bool operator <(StudioSceneCommand a, StudioSceneCommand b) {
            return a.CompareTo(b) < 0;
        }
        public static bool operator >(StudioSceneCommand a, StudioSceneCommand b) {
            return a.CompareTo(b) > 0;
        }
        public static bool operator >=(StudioSceneCommand a, StudioSceneCommand b) {
            return a.CompareTo(b) >= 0;
        }
        public static bool operator <=(StudioSceneCommand a, StudioSceneCommand b) {
            return a.CompareTo(b) <= 0;
        }

        /// <summary>
        /// The reference check comes first, so two nulls are equal. If only one side is null they
        /// are unequal; otherwise they are equal only when CompareTo finds the same wrapped
        /// command.
        /// </summary>
        public static bool operator ==(StudioSceneCommand a, StudioSceneCommand b) {
            if (ReferenceEquals(a, b)) {
                return true;
            }
            if (a is null || b is null) {
                return false;
            }
            return a.CompareTo(b) == 0;
        }

        public static bool operator !=(StudioSceneCommand a, StudioSceneCommand b) {
            return !(a == b);
        }
    }
}
