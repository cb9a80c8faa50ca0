using Entities;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Connection;

using System;
using System.Collections.Generic;

using EntityTypes;

namespace EntitiesUserFunctions.Commands
{
  /// <summary>
  /// Replaces every key of a curve with a single key; undo restores the keys as they were when the
  /// command was built.
  /// </summary>
  public class ClearCurveAndAddKeyCommand : ICommand
  {
    private readonly BaseAction parentAction;

    /// <summary>
    /// The animationcurve the key is added to.
    /// </summary>
    private FloatCurve timeCurve;

    private TimeLong time;

    private float value;

    private KeyInfo[] oldKeys;

    public string doPath { get; }

    public string undoPath { get; }

    public object[] doValues { get; set; }

    public object[] undoValues { get; }

    /// <summary>
    /// Creates a command that deletes all keys in a curve and adds a key at a specific time and value.
    /// </summary>
    /// <param name="parentAction">Parent action of the target curve, to request a time update after the change.</param>
    /// <param name="timeCurve">Target curve.</param>
    /// <param name="time">Time of the key to be added.</param>
    /// <param name="value">Value of the key to be added.</param>
    public ClearCurveAndAddKeyCommand(BaseAction parentAction, FloatCurve timeCurve, TimeLong time, float value)
    {
      this.parentAction = parentAction ?? throw new ArgumentNullException(nameof(parentAction));
      this.timeCurve = timeCurve ?? throw new ArgumentNullException(nameof(timeCurve));
      this.time = time;
      this.value = value;

      doPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "ClearAndAddKey_FCURVE");
      // The undo path differs from the do path because undo sends all captured keys rather than a
      // single time/value pair.
      undoPath = SerializedPropertyChange.BuildPath(parentAction.TotalPath, "ClearAndAddKeys_FCURVE");

      KeyInfo keyInfo = new KeyInfo();
      // Keys are captured in the constructor, so creating the command long before Do would restore
      // stale keys on Undo. An empty curve gives an empty array and Undo just clears.
      List<KeyInfo> removedKeysInfos = new List<KeyInfo>(timeCurve.keyCount);
      oldKeys = new KeyInfo[timeCurve.keyCount];

      for (int i = 0; i < timeCurve.keyCount; i++)
      {
        timeCurve.GetKeyInfo(i, ref keyInfo);

        removedKeysInfos.Add(keyInfo);
        oldKeys[i] = keyInfo;
      }

      undoValues = new object[] { timeCurve.path, removedKeysInfos.ToArray() };

      doValues = new object[] { timeCurve.path, time, value };
    }

    public bool Do()
    {
      timeCurve.Clear();

      timeCurve.AddKey(time, value);

      // Only time actions hold an fCurves set whose time range depends on the keys.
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
      timeCurve.Clear();

      for (int i = 0; i < oldKeys.Length; i++)
      {
        // Keys are re-added in their original index order.
        timeCurve.AddKey(ref oldKeys[i]);
      }

      if (parentAction is TimeAction timeAction)
      {
        timeAction.fCurves.RequestTimeRangeUpdate();
      }

      return true;
    }
  }
}
