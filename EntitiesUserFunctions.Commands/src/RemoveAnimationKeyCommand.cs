/*
 * Removes one key from a curve and restores it on undo. The key's time and value and both
 * serialized changes are captured at construction, so they reflect the curve as it was when the
 * command was created. Undo adds a key with the stored time and value rather than inserting at the
 * old index, and both directions refresh a TimeAction parent's time range. Redo is the same as Do.
 */
namespace EntitiesUserFunctions.Commands
{
    using Entities.Animation.Actions;
    using Entities.Animation.AnimXCurves;
    using Entities.Connection;
    using EntityTypes;
    using System;

    public class RemoveAnimationKeyCommand : ICommand
    {
        private Entities.Animation.Actions.BaseAction parentAction;
        private Entities.Animation.AnimXCurves.FloatCurve timeCurve;
        private int index;
        private EntityTypes.TimeLong oldTime;
        private float oldValue;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; }

        public object[] undoValues { get; }

        public RemoveAnimationKeyCommand(Entities.Animation.Actions.BaseAction parentAction, Entities.Animation.AnimXCurves.FloatCurve timeCurve, int index)
        {
            if (parentAction == null)
            {
                throw new System.ArgumentNullException(nameof(parentAction));
            }
            this.parentAction = parentAction;
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
            this.index = index;
            // The index must address an existing key so that its time and value can be read for
            // undo.
            if (index < 0 || index >= timeCurve.keyCount)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index), index, "Index is out of range of curve.");
            }
            oldTime = timeCurve.GetKeyTime(index);
            oldValue = timeCurve.GetKeyValue(index);
            doPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "RemoveKey_FCURVE");
            undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "AddKey_FCURVE");
            // doValues carries the index to remove, while undoValues carries time and value, so
            // the key that is added back is placed by its time.
            doValues = new object[] { timeCurve.path, index };
            undoValues = new object[] { timeCurve.path, oldTime, oldValue };
        }

        public bool Do()
        {
            timeCurve.RemoveKeyAt(index);
            if (parentAction is TimeAction action)
            {
                action.fCurves.RequestTimeRangeUpdate();
            }
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            timeCurve.AddKey(oldTime, oldValue);
            if (parentAction is TimeAction action)
            {
                action.fCurves.RequestTimeRangeUpdate();
            }
            return true;
        }
    }

}
