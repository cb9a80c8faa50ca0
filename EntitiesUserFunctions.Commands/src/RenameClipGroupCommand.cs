/*
 * Renames a clip group and restores its old name on undo. Both names are fixed at construction,
 * and do and undo share the group's name property path.
 */
using Entities.Animation.ClipPlayer;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class RenameClipGroupCommand : ICommand
    {
        readonly ClipGroup clipGroup;
        readonly string oldName;
        string newName;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; }

        public RenameClipGroupCommand(ClipGroup clipGroup, string newName)
        {
            this.clipGroup = clipGroup;
            this.newName = newName;

            // The old name is taken here, before any Do, so every Undo restores the name the group
            // had when the command was created.
            oldName = clipGroup.name;
            doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clipGroup, nameof(clipGroup.name));

            undoValues = new object[] { oldName };
            doValues = new object[] { newName };
        }

        public bool Do()
        {
            // Do returns false, without renaming, when the command holds no clip group.
            if (clipGroup != null)
            {
                clipGroup.Rename(newName);
                return true;
            }
            return false;
        }

        public bool Redo()
        {
            return Do();
        }


        public bool Undo()
        {
            if (clipGroup != null)
            {
                clipGroup.Rename(oldName);
                return true;
            }
            return false;
        }
    }
}
