/*
 * Sets a key on a float curve at a given time, either overwriting a key already at that exact time
 * or inserting a new one. Do records which case happened, plus the old value or the new key's
 * index, so Undo can reverse exactly that change. Redo runs Do again.
 */
using Entities;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Connection;

using System;
using EntityTypes;

namespace EntitiesUserFunctions.Commands
{
  /// <summary>
  /// Adds a key to a fcurve or modifies the value of an existing key at the same time.
  /// </summary>
  public class AddAnimationKeyCommand : ICommand
  {
    private FloatCurve timeCurve;
    private TimeLong time;
    private float value;
    private BaseAction parentAction;

    /// <summary>
    /// Do sets this when it overwrites an existing key. Undo uses it to choose between restoring
    /// the old value and removing the inserted key.
    /// </summary>
    private bool isModifyingExistingKey;
    private float originalValue;
    private int originalIndex;

    public string doPath { get; private set; }

    public string undoPath { get; private set; }

    public object[] doValues { get; private set; }

    public object[] undoValues { get; private set; }

    /// <summary>
    /// Creates a command to modify a key in a fcurve.
    /// </summary>
    public AddAnimationKeyCommand(BaseAction parentAction, FloatCurve timeCurve, TimeLong time, float value)
    {
      this.timeCurve = timeCurve ?? throw new ArgumentNullException(nameof(timeCurve));
      this.time = time;
      this.value = value;
      this.parentAction = parentAction ?? throw new ArgumentNullException(nameof(parentAction));
    }

    public bool Do()
    {
      int closestKeyIndex = timeCurve.FindClosestIndexBinarySearchEndOfSegment(time);
      // Only an exact time match counts as a modification. If the returned index holds a key at
      // exactly this time, that key is overwritten; otherwise a new key is added.
      if (closestKeyIndex >= 0 && timeCurve.GetKeyTime(closestKeyIndex) == time) //Modify Key
      {
        isModifyingExistingKey = true;
        originalValue = timeCurve.GetKeyValue(closestKeyIndex);
        originalIndex = closestKeyIndex;
        timeCurve.SetKeyValue(closestKeyIndex, value);

        doPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveKey_FCURVE");
        doValues = new object[] { timeCurve.path, closestKeyIndex, time, value };
        undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "MoveKey_FCURVE");
        undoValues = new object[] { timeCurve.path, closestKeyIndex, time, originalValue};
      }
      else // Add Key
      {
        int index = timeCurve.AddKey(time, value);
        // The index returned by AddKey is kept because Undo removes the key by index, not by time.
        originalIndex = index;

        doPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "AddKey_FCURVE");
        doValues = new object[] { timeCurve.path, time, value };
        undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "RemoveKey_FCURVE");
        undoValues = new object[] { timeCurve.path, index };
      }


      // Only a TimeAction has a curve set whose time range is refreshed here after its keys
      // change; Undo repeats the same refresh.
      if (parentAction is TimeAction timeAction)
      {
        timeAction.fCurves.RequestTimeRangeUpdate();
      }

      return true;
    }

    public bool Redo()
    {
      return Do();
    }

    public bool Undo()
    {
      if (isModifyingExistingKey)
      {
        timeCurve.SetKeyValue(originalIndex, originalValue);
      }
      else
      {
        timeCurve.RemoveKeyAt(originalIndex);
      }

      if (parentAction is TimeAction timeAction)
      {
        timeAction.fCurves.RequestTimeRangeUpdate();
      }

      return true;
    }
  }
}
