/*
 * Sets an animation clip's play range and restores the previous range on undo. Both do and undo
 * target the clip's playRange property path.
 */
using Entities.Animation;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;

namespace EntitiesUserFunctions.Commands
{
    public class PlayRangeChangeCommand : ICommand
    {
        AnimationClip clip;
        readonly ITimeRange range;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; set; }

        public object[] undoValues { get; set; }

        public PlayRangeChangeCommand(World world, AnimationClip clip, TimeRangeLong newRange)
        {
            this.clip = clip;
            range = newRange;

            doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, nameof(clip.playRange));
        }

        public bool Do()
        {
            // The current range is copied before CopyFrom changes it, so undoValues keeps the old
            // bounds.
            undoValues = new[] { new TimeRangeLong(clip.playRange) };

            clip.playRange.CopyFrom(range);

            doValues = new[] { clip.playRange };

            clip.RaiseChangeRequested();

            return true;
        }

        public bool Redo()
        {
            // Redo runs Do again, which captures undoValues afresh from the range current at that
            // moment.
            return Do();
        }


        public bool Undo()
        {
            // Undo assigns the saved copy as the clip's range object instead of copying values
            // into the existing one.
            clip.playRange = (TimeRangeLong)undoValues[0];

            clip.RaiseChangeRequested();

            return true;
        }

    }
}
