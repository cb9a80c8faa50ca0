/*
 * Applies a batch of key edits (add, move, shift a range, remove) to one curve and can revert
 * them, recording each change as a path followed by an argument array in doValues or undoValues.
 * Do walks the operations in order and writes into them what Undo later needs: the index and data
 * of added keys, the original time of moved keys, and the resolved first index and key count of
 * range moves. Undo walks the same operations in reverse, so each one is reverted against the
 * curve state it produced. Redo reruns Do and then raises a change notification from the earliest
 * affected time, while Undo raises its own.
 */
namespace EntitiesUserFunctions.Commands
{
    using Entities.Animation.Actions;
    using Entities.Animation.AnimXCurves;
    using Entities.Connection;
    using Entities.Helper;
    using EntityTypes;
    using global::Entities.Abstractions.Helper;
    using Serilog;
    using System.Collections.Generic;

    public class EditBoolCurveCommand : ICommand
    {
        private BaseAction action;
        private FloatCurve curve;
        /// <summary>
        /// Do mutates these operation objects, so the same instances must go through Do, Undo and
        /// Redo; Undo reads the fields that Do fills in.
        /// </summary>
        private List<EditCurveOperation> curveOperations;

        /// <summary>
        /// Earliest time touched by the last Do; only Redo uses it, for its change notification.
        /// </summary>
        private TimeLong doMinTime;
        private readonly ILogger _logger;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; set; }

        public object[] undoValues { get; set; }

        public EditBoolCurveCommand(BaseAction action, FloatCurve timeCurve, List<EditCurveOperation> operations)
        {
            this.action = action;
            this.curve = timeCurve;
            this.curveOperations = operations;

            // Both paths carry the same fixed marker; the real per-change paths are stored as
            // entries inside doValues and undoValues.
            doPath = "MultiplePropertiesPrefix";
            undoPath = "MultiplePropertiesPrefix";

            _logger = Logger.GetLogger<EditBoolCurveCommand>();
        }

        public bool Do()
        {
            // An empty batch changes nothing and leaves doValues as it was.
            if (curveOperations.Count <= 0)
                return false;

            // Filled in pairs: first a path built from the action's TotalPath and an operation
            // name, then an object[] holding the curve path and that operation's arguments.
            List<object> doOperations = new List<object>();
            bool anyActionOccured = false;
            // The earliest time that the operations move a key from or to is tracked and later
            // passed to RaiseChangeRequested on Redo. A range move's timeValue is a shift, not a time.
            doMinTime = EntityTypes.TimeLong.maxTime;

            foreach (var op in curveOperations)
            {
                if (op.type != EditOperationType.MoveRange)
                    doMinTime = TimeLong.Min(op.timeValue, doMinTime);
                switch (op.type)
                {
                    case EditOperationType.AddKey:
                        {
                            // A negative index means the key has not been created yet, so it is
                            // built from timeValue and keyValue, and GetKeyInfo copies the new key
                            // back into keyReference so Undo can remove it by index. On Redo the
                            // index is already set, so the stored key is added again instead.
                            if (op.keyReference.index < 0)
                            {
                                int index = curve.AddKey(op.timeValue, (float)op.keyValue);
                                curve.GetKeyInfo(index, ref op.keyReference);
                            }
                            else
                                curve.AddKey(ref op.keyReference);
                            doOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "AddKey_FCURVE"));
                            doOperations.Add(new object[] { curve.path, op.keyReference.time, op.keyReference.value });
                            anyActionOccured = true;
                        }
                        break;
                    case EditOperationType.MoveKey:
                        {
                            int index = op.keyReference.index;
                            if (index >= 0)
                            {
                                // Saved for Undo, which moves the key back to this time.
                                op.oldTimeValue = op.keyReference.time;
                                doMinTime = TimeLong.Min(op.oldTimeValue, doMinTime);
                                curve.MoveKey(op.keyReference.index, op.timeValue);
                                doOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "MoveKey_FCURVE"));
                                doOperations.Add(new object[] { curve.path, index, op.timeValue, op.keyReference.value });
                                anyActionOccured = true;
                            }
                        }
                        break;
                    case EditOperationType.MoveRange:
                        {
                            // The range is resolved only once; afterwards keyReference.index holds
                            // the first key of the range and keyValue holds the key count, and
                            // Redo and Undo both reuse these.
                            if (op.keyReference.index < 0)
                            {
                                int foundIndex = curve.GetNearestIndex(op.segmentStart);
                                if (foundIndex >= 0)
                                {
                                    // If the key found for segmentStart lies before it, the next
                                    // key is taken as the first key inside the range, clamped to
                                    // the last key of the curve.
                                    if (curve.GetKeyTime(foundIndex) < op.segmentStart)
                                    {
                                        foundIndex++;
                                        if (foundIndex >= curve.keyCount)
                                            foundIndex = curve.keyCount - 1; // last element
                                    }
                                    // Example: keys at 0, 10, 20, 30 and a range from 12 to 28. If
                                    // the start lookup returns index 1 (time 10), it becomes 2; if
                                    // the end lookup returns index 3 (time 30), it steps back to
                                    // 2, so the range is the single key at index 2.
                                    int foundEndIndex = curve.GetNearestIndex(op.segmentEnd);
                                    if (foundEndIndex >= 0 && foundEndIndex >= foundIndex)
                                    {
                                        if (curve.GetKeyTime(foundEndIndex) > op.segmentEnd)
                                        {
                                            foundEndIndex--;
                                        }
                                        // When stepping back has passed the first index, the range
                                        // shrinks to the single key at foundIndex.
                                        if (foundEndIndex < foundIndex)
                                        {
                                            op.keyReference.index = foundIndex;
                                            op.keyValue = 1;
                                            foundEndIndex = foundIndex; // 1 key
                                        }
                                        else
                                        {
                                            op.keyReference.index = foundIndex;
                                            op.keyValue = foundEndIndex - foundIndex + 1;
                                        }
                                    }
                                }
                                // No range could be resolved, because a lookup was negative or the
                                // end index came before the start, so this operation is skipped
                                // and the loop continues with the next one.
                                if (op.keyReference.index < 0)
                                {
                                    _logger.Warning($"[Entities|EditBoolCurveCommand] MoveRange: unable to find any keys within the given range [{op.segmentStart}, {op.segmentEnd}).");
                                    break;
                                }
                            }
                            if (op.keyReference.index >= 0)
                            {
                                int index = op.keyReference.index;
                                if (index >= 0)
                                {
                                    // The first key of the range is its earliest, before or after the shift.
                                    doMinTime = TimeLong.Min(curve.GetKeyTime(index) + TimeLong.Min(op.timeValue, TimeLong.zero), doMinTime);
                                    // Positive shifts run from the last key back to the first, and
                                    // negative shifts from first to last, so each key is moved
                                    // before the neighbour it is heading towards; Undo uses the
                                    // opposite orders.
                                    if (op.timeValue > TimeLong.zero)
                                    {
                                        KeyInfo key = new KeyInfo();
                                        for (int i = index + op.keyValue - 1; i >= index; i--)
                                        {
                                            curve.GetKeyInfo(i, ref key);
                                            TimeLong newTime = key.time + op.timeValue;
                                            curve.SetKeyTime(i, newTime);

                                            doOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "MoveKey_FCURVE"));
                                            doOperations.Add(new object[] { curve.path, i, newTime, key.value });
                                            anyActionOccured = true;
                                        }
                                    }
                                    else
                                    {
                                        KeyInfo key = new KeyInfo();
                                        for (int i = index; i < index + op.keyValue; i++)
                                        {
                                            curve.GetKeyInfo(i, ref key);
                                            TimeLong newTime = key.time + op.timeValue;
                                            curve.MoveKey(key.index, newTime);

                                            doOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "MoveKey_FCURVE"));
                                            doOperations.Add(new object[] { curve.path, i, newTime, key.value });
                                            anyActionOccured = true;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case EditOperationType.RemoveKey:
                        {
                            int index = op.keyReference.index;
                            // The result of RemoveKeyAt decides whether the removal is recorded; a
                            // failed removal is only logged.
                            if (curve.RemoveKeyAt(op.keyReference.index))
                            {
                                doOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "RemoveKey_FCURVE"));
                                doOperations.Add(new object[] { curve.path, index });
                                anyActionOccured = true;
                            }
                            else
                                _logger.Error($"[EditBoolCurveCommand] Do failed to find a key {index} for the curve {curve.path}!");
                        }
                        break;
                }
            }

            // A TimeAction's time range is refreshed only when at least one edit took effect.
            if (anyActionOccured && action is TimeAction timeAction)
            {
                timeAction.fCurves.RequestTimeRangeUpdate();
            }

            doValues = doOperations.ToArray();

            return anyActionOccured;
        }
        /// <summary>
        /// Reverts the batch in reverse order and records the inverse changes in undoValues. It
        /// needs a prior Do, because it reads the indices, old times and range sizes that Do stored
        /// in the operations.
        /// </summary>
        public bool Undo()
        {
            if (curveOperations.Count <= 0)
                return false;

            List<object> undoOperations = new List<object>();
            bool anyActionOccured = false;

            List<EditCurveOperation> reversedOps = new List<EditCurveOperation>(curveOperations);
            reversedOps.Reverse();
            // Same earliest-time tracking as in Do, but used directly in the change notification
            // at the end of this method.
            TimeLong minTimeValue = EntityTypes.TimeLong.maxTime;
            foreach (var op in reversedOps)
            {
                if (op.type != EditOperationType.MoveRange)
                    minTimeValue = TimeLong.Min(op.timeValue, minTimeValue);
                switch (op.type)
                {
                    case EditOperationType.AddKey:
                        // An added key is reverted by removing it at the index that Do recorded.
                        int index = op.keyReference.index;
                        if (curve.RemoveKeyAt(op.keyReference.index))
                        {
                            undoOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "RemoveKey_FCURVE"));
                            undoOperations.Add(new object[] { curve.path, index });
                            anyActionOccured = true;
                        }
                        else
                            _logger.Error($"[EditBoolCurveCommand] Undo failed to remove a key {index} for the curve {curve.path}");
                        break;
                    case EditOperationType.MoveKey:
                        {
                            int keyIndex = op.keyReference.index;
                            if (keyIndex >= 0)
                            {
                                // Moves the key back to the time that Do saved.
                                minTimeValue = TimeLong.Min(op.oldTimeValue, minTimeValue);
                                curve.MoveKey(op.keyReference.index, op.oldTimeValue);
                                undoOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "MoveKey_FCURVE"));
                                undoOperations.Add(new object[] { curve.path, keyIndex, op.oldTimeValue, op.keyReference.value });
                                anyActionOccured = true;
                            }
                        }
                        break;
                    case EditOperationType.MoveRange:
                        if (op.keyReference.index >= 0)
                        {
                            int keyIndex = op.keyReference.index;
                            if (keyIndex >= 0)
                            {
                                // The first key of the range is its earliest, before or after the shift.
                                minTimeValue = TimeLong.Min(curve.GetKeyTime(keyIndex) - TimeLong.Max(op.timeValue, TimeLong.zero), minTimeValue);
                                if (op.timeValue > TimeLong.zero)
                                {
                                    KeyInfo key = new KeyInfo();
                                    for (int i = keyIndex; i < keyIndex + op.keyValue; i++)
                                    {
                                        curve.GetKeyInfo(i, ref key);
                                        TimeLong newTime = key.time - op.timeValue;
                                        curve.MoveKey(key.index, newTime);

                                        undoOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "MoveKey_FCURVE"));
                                        undoOperations.Add(new object[] { curve.path, i, newTime, key.value });
                                        anyActionOccured = true;
                                    }
                                }
                                else
                                {
                                    KeyInfo key = new KeyInfo();
                                    for (int i = keyIndex + op.keyValue - 1; i >= keyIndex; i--)
                                    {
                                        curve.GetKeyInfo(i, ref key);
                                        TimeLong newTime = key.time - op.timeValue;
                                        curve.MoveKey(key.index, newTime);

                                        undoOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "MoveKey_FCURVE"));
                                        undoOperations.Add(new object[] { curve.path, i, newTime, key.value });
                                        anyActionOccured = true;
                                    }
                                }
                            }
                            // Any range with a resolved index counts as a change here.
                            anyActionOccured = true;
                        }
                        break;
                    case EditOperationType.RemoveKey:
                        // A removed key is added back from the key data held in keyReference.
                        curve.AddKey(ref op.keyReference);
                        undoOperations.Add(SerializedPropertyChange.BuildPath(action.TotalPath, "AddKey_FCURVE"));
                        undoOperations.Add(new object[] { curve.path, op.keyReference.time, op.keyReference.value });
                        anyActionOccured = true;
                        break;
                }
            }


            if (anyActionOccured && action is TimeAction timeAction)
            {
                timeAction.fCurves.RequestTimeRangeUpdate();
            }

            undoValues = undoOperations.ToArray();

            // Unlike Do, Undo raises the change notification itself, from the earliest time it
            // touched.
            curve.RaiseChangeRequested(minTimeValue);

            return anyActionOccured;
        }

        /// <summary>
        /// Reapplies the batch through Do, which skips range lookups and key creation where the
        /// operations already hold results. It then notifies from the earliest time that Do
        /// recorded.
        /// </summary>
        public bool Redo()
        {
            var res = Do();
            curve.RaiseChangeRequested(doMinTime);
            return res;
        }
    }
}
