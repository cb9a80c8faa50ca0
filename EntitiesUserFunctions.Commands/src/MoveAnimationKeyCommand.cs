/*
 * Moves one key of a curve to a new time and value and back again, using the key's original time
 * and value read at construction. The target is either given to the constructor and applied by Do,
 * or set later through Move, which applies it at once and marks the command so that Do does not
 * apply it a second time. Do records the serialized change, and Undo and Redo reapply the old or
 * the new target.
 */
namespace EntitiesUserFunctions.Commands
{
    using Entities.Animation.Actions;
    using Entities.Animation.AnimXCurves;
    using Entities.Connection;
    using EntityTypes;
    using System;

    public class MoveAnimationKeyCommand : ICommand
    {
        private Entities.Animation.Actions.BaseAction parentAction;
        private Entities.Animation.AnimXCurves.FloatCurve timeCurve;
        private int index;
        private EntityTypes.TimeLong newTime;
        private float newValue;
        private EntityTypes.TimeLong oldTime;
        private float oldValue;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        /// <summary>
        /// Stays true until Move has applied the target; it tells Do whether it still has to move
        /// the key.
        /// </summary>
        private bool isDirty = true;

        public MoveAnimationKeyCommand(Entities.Animation.Actions.BaseAction parentAction, Entities.Animation.AnimXCurves.FloatCurve timeCurve, int index, EntityTypes.TimeLong time, float value)
        {
            if (parentAction == null)
            {
                throw new System.ArgumentNullException(nameof(parentAction));
            }
            this.parentAction = parentAction;
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
            this.index = index;
            newTime = time;
            newValue = value;
            // Checked before the curve is read, so GetKeyTime and GetKeyValue only get an index
            // from 0 to keyCount - 1.
            if (index < 0 || index >= timeCurve.keyCount)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index), index, "Index is out of range of curve.");
            }
            oldTime = timeCurve.GetKeyTime(index);
            oldValue = timeCurve.GetKeyValue(index);
            doPath = undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveKey_FCURVE");
        }

        /// <summary>
        /// Builds a command without a target; newTime and newValue keep their default values until
        /// Move sets them.
        /// </summary>
        public MoveAnimationKeyCommand(Entities.Animation.Actions.BaseAction parentAction, Entities.Animation.AnimXCurves.FloatCurve timeCurve, int index)
        {
            if (parentAction == null)
            {
                throw new System.ArgumentNullException(nameof(parentAction));
            }
            this.parentAction = parentAction;
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
            this.index = index;
            if (index < 0 || index >= timeCurve.keyCount)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index), index, "Index is out of range of curve.");
            }
            oldTime = timeCurve.GetKeyTime(index);
            oldValue = timeCurve.GetKeyValue(index);
            doPath = undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveKey_FCURVE");
        }

        public void Move(EntityTypes.TimeLong time, float value)
        {
            newTime = time;
            newValue = value;
            MoveNoUpdate(time, value);
            isDirty = false;
        }

        /// <summary>
        /// The value is set before the move, both at the stored index, and a TimeAction parent then
        /// refreshes its time range.
        /// </summary>
        private void MoveNoUpdate(EntityTypes.TimeLong time, float value)
        {
            timeCurve.SetKeyValue(index, value);
            timeCurve.MoveKey(index, time);
            if (parentAction is TimeAction action)
            {
                action.fCurves.RequestTimeRangeUpdate();
            }
        }

        public bool Do()
        {
            if (isDirty)
                MoveNoUpdate(newTime, newValue);
            // Both arrays share the layout curve path, index, time, value; doValues holds the
            // target and undoValues the original.
            doValues = new object[]
            {
                timeCurve.path, index, newTime, newValue
            };
            undoValues = new object[]
            {
                timeCurve.path, index, oldTime, oldValue
            };
            return true;
        }

        public bool Redo()
        {
            MoveNoUpdate(newTime, newValue);
            return true;
        }

        public bool Undo()
        {
            MoveNoUpdate(oldTime, oldValue);
            return true;
        }
    }
}
