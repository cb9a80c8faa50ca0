/*
 * Changes the play range of a clip group with undo support. The old range is read when the command
 * is constructed, so the command must be built before the range changes. Do and Redo apply the new
 * range and Undo restores the old one; both directions share one serialized path and carry only
 * the range.
 */
using Entities;
using Entities.Animation.ClipPlayer;
using Entities.Components.Animation;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{
  public class ClipGroupRangeChangeCommand : ICommand
  {
    private ClipGroup clipGroup;
    private readonly Entities.Helper.TimeRangeLong range;
    private readonly Entities.Helper.TimeRangeLong oldRange;
    
    public string doPath { get; }
    public string undoPath { get; }
    public object[] doValues { get; set; }
    public object[] undoValues { get; set; }
    
    public ClipGroupRangeChangeCommand(ClipGroup clipGroup, Entities.Helper.TimeRangeLong newRange)
		{
      this.oldRange = clipGroup.GetPlayRange();
      this.range = newRange;

      doValues = new object[] { range };
      undoValues = new object[] { oldRange };

      this.clipGroup = clipGroup;
      
      doPath = undoPath = SerializedPropertyChange.BuildPath(clipGroup.TotalPath, "rangeChange");
      
    }

    public bool Do()
    {
      clipGroup.SetPlayRange(range);
      return true;
    }

    public bool Redo()
    {
      return Do();
    }

    public bool Undo()
    {
      clipGroup.SetPlayRange(oldRange);
      return true;
    }

  }
}
