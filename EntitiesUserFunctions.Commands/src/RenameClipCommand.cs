/*
 * Renames an animation clip and restores the old name on undo. Both names are fixed when the
 * command is built, and both directions target the clip's name property path.
 */
using Entities.Animation;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class RenameClipCommand : ICommand
    {
        readonly AnimationClip clip;
        readonly string oldName;
        string newName;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; }

        public RenameClipCommand(AnimationClip clip, string newName)
        {
            this.clip = clip;
            this.newName = newName;

            // The old name is read at construction, not at Do, so Undo returns to the name the
            // clip had when the command was created.
            oldName = clip.name;
            doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, nameof(clip.name));

            undoValues = new object[] { oldName };
            doValues = new object[] { newName };
        }

        public bool Do()
        {
            // Do returns false, without renaming, when no clip was given.
            if (clip != null)
            {
                clip.Rename(newName);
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
            if (clip != null)
            {
                clip.Rename(oldName);
                return true;
            }
            return false;
        }
    }
}
