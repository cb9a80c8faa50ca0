/*
 * Shifts a set of keys on one curve by a shared time and value offset, and back by the negated
 * offset. Only the key indices are kept from the given KeyInfo array, so the command works on
 * indices, not on times. The offset is either given to the constructor and applied by Do, or set
 * through Move, which applies it at once and stops Do from applying it again. Do records the index
 * array with the offset, and with the negated offset for undo.
 */
namespace EntitiesUserFunctions.Commands
{
    using Entities.Animation.Actions;
    using Entities.Animation.AnimXCurves;
    using Entities.Connection;
    using EntityTypes;
    using System;

    public class MoveMultipleAnimationKeysCommand : ICommand
    {
        private readonly BaseAction parentAction;
        private readonly FloatCurve timeCurve;
        private EntityTypes.TimeLong offsetTime;
        private float offsetValue;
        /// <summary>
        /// Copied from keys[i].index at construction; the same indices are shifted on every Do,
        /// Undo and Redo.
        /// </summary>
        private int[] keysIndices;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        private bool isDirty = true;

        public MoveMultipleAnimationKeysCommand(Entities.Animation.Actions.BaseAction parentAction, Entities.Animation.AnimXCurves.FloatCurve timeCurve, Entities.Animation.AnimXCurves.KeyInfo[] keys, EntityTypes.TimeLong timeDifference, float valueDifference)
        {
            if (parentAction == null)
            {
                throw new System.ArgumentNullException(nameof(parentAction));
            }
            this.parentAction = parentAction;
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }
            keysIndices = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keysIndices[i] = keys[i].index;
            }
            offsetTime = timeDifference;
            offsetValue = valueDifference;
            doPath = undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveMultipleKeys_FCURVE");
        }

        /// <summary>
        /// Without offsets, offsetTime and offsetValue stay at their default values until Move sets
        /// them.
        /// </summary>
        public MoveMultipleAnimationKeysCommand(Entities.Animation.Actions.BaseAction parentAction, Entities.Animation.AnimXCurves.FloatCurve timeCurve, Entities.Animation.AnimXCurves.KeyInfo[] keys)
        {
            if (parentAction == null)
            {
                throw new System.ArgumentNullException(nameof(parentAction));
            }
            this.parentAction = parentAction;
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }
            keysIndices = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keysIndices[i] = keys[i].index;
            }
            doPath = undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveMultipleKeys_FCURVE");
        }

        /// <summary>
        /// The offset is relative: calling Move twice adds both offsets to the keys, while only the
        /// last one is stored for Undo and Redo.
        /// </summary>
        public void Move(EntityTypes.TimeLong timeDif, float value)
        {
            offsetTime = timeDif;
            offsetValue = value;
            MoveNoUpdate(timeDif, value);
            isDirty = false;
        }

        /// <summary>
        /// Adds the value offset and then the time offset to each listed key, then refreshes a
        /// TimeAction parent's time range once.
        /// </summary>
        private void MoveNoUpdate(EntityTypes.TimeLong time, float value)
        {
            for (int i = 0; i < keysIndices.Length; i++)
            {
                timeCurve.AddKeyValue(keysIndices[i], value);
                timeCurve.AddKeyTime(keysIndices[i], time);
            }
            if (parentAction is TimeAction action)
            {
                action.fCurves.RequestTimeRangeUpdate();
            }
        }

        public bool Do()
        {
            if (isDirty)
                MoveNoUpdate(offsetTime, offsetValue);
            doValues = new object[]
            {
                timeCurve.path, keysIndices, offsetTime, offsetValue
            };
            // Example: offsets of 5 and 0.5 are recorded as -5 and -0.5 for undo, with the time
            // built as zero minus the offset.
            undoValues = new object[]
            {
                timeCurve.path, keysIndices, EntityTypes.TimeLong.zero - offsetTime, -offsetValue
            };
            return true;
        }

        public bool Redo()
        {
            MoveNoUpdate(offsetTime, offsetValue);
            return true;
        }

        public bool Undo()
        {
            MoveNoUpdate(EntityTypes.TimeLong.zero - offsetTime, -offsetValue);
            return true;
        }
    }
}
