/*
 * Renames an entity as an undoable command. The constructor saves the current name and builds the
 * one rename path that both directions use. Do, Redo and Undo each call Rename with either the new
 * or the saved name, and return false when the entity is null.
 */
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{
    public class RenameEntityCommand : ICommand
    {
        readonly Entities.Entity entity;
        readonly string oldName;
        string newName;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; }

        public RenameEntityCommand(Entities.Entity entity, string newName)
        {
            this.entity = entity;
            this.newName = newName;

            // The old name is read only once, here, so Undo restores the name the entity had when
            // the command was built, even if it changed before Do ran.
            oldName = entity.name;
            // Both directions use the entity's rename path. Only undoValues is set here.
            doPath = undoPath = SerializedPropertyChange.BuildPath(entity.TotalPath, Entities.Entity.NAME_SYNC_KEY);

            undoValues = new object[] { oldName };
        }

        public bool Do()
        {
            if (entity != null)
            {
                entity.Rename(newName);
                // doValues is set only when Do succeeds; before that it is null. Redo does not set
                // it.
                doValues = new object[] { newName };
                return true;
            }
            return false;
        }

        public bool Redo()
        {
            if (entity != null)
            {
                entity.Rename(newName);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Undo sets the name back from oldName and does not change doValues.
        /// </summary>
        public bool Undo()
        {
            if (entity != null)
            {
                entity.Rename(oldName);
                return true;
            }
            return false;
        }
    }
}
