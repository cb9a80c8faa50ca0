using Entities.Animation;
using Entities.Animation.Layers;

using Serilog;


using Entities.Helper;
using Entities.Abstractions.Helper;

namespace EntitiesUserFunctions.Commands
{
  /// <summary>
  /// Does and undoes the creation of the object.
  /// </summary>
  public class DuplicateLayerCommand : ICommand
  {
    /// <summary>
    /// The parent clip the layer will be added to.
    /// </summary>
    private readonly BaseClip _clip;

    /// <summary>
    /// The original TimeActionLayer.
    /// </summary>
    private readonly BaseLayer _layer;

    /// <summary>
    /// Errors are logged instead of thrown, so a bad input returns false.
    /// </summary>
    private readonly ILogger _logger;

    public string doPath { get; }

    public string undoPath { get; }

    public object[] doValues { get; }

    public object[] undoValues { get; }

    /// <summary>
    /// Creates a Command resulting in the creation of a new InstanceLayer Duplicate off the given BaseTimeAction Layer.
    /// If the clip is null an Error will be logged.
    /// </summary>
    public DuplicateLayerCommand(BaseClip clip, BaseLayer layer)
    {
      _clip = clip;
      _layer = layer;
      _logger = Logger.GetLogger<DuplicateLayerCommand>();
    }

    public bool Do()
    {
      if (_clip == null || _layer == null)
      {
        _logger.Error("DuplicateLayerCommand with some empty input data");
        return false;
      }

      // mainTarget itself is dereferenced, so the check covers only its component.
      if (_layer.action == null || _layer.mainTarget.component == null)
      {
        _logger.Error("DuplicateLayerCommand with empty source layer action or mainTarget");
        return false;
      }

      // Only BaseTimeActionLayer sources are duplicated; other layer types fall through with no
      // change.
      if (_layer is BaseTimeActionLayer actionLayer)
      {
        TimeActionInstanceLayer timeActionInstanceLayer = _clip.AddTimeActionLayerWithTarget(actionLayer.typedAction, actionLayer.mainTarget.component);

        // Starts at 1 because entry 0 is taken as the main target already passed when the layer
        // was added.
        for (int i = 1; i < actionLayer.animatables.Count; i++)
        {
          timeActionInstanceLayer.animatables.Add(new AnimatableReference(actionLayer.animatables[i].GetKey(), actionLayer.animatables[i].target.component));
        }
        timeActionInstanceLayer.CopyRangeFrom(new TimeRangeLong(_layer.range.start, _layer.range.end));

        // Both casts throw if either time transform is not an ActionTimeTransform.
        var sourceTimeTransform = (Entities.Animation.TimeTransform.ActionTimeTransform)actionLayer.timeTransform;
        var targetTimeTransform =
            (Entities.Animation.TimeTransform.ActionTimeTransform)timeActionInstanceLayer.timeTransform;

        targetTimeTransform.actionStart = sourceTimeTransform.actionStart;
        targetTimeTransform.actionEnd = sourceTimeTransform.actionEnd;
        targetTimeTransform.loop = sourceTimeTransform.loop;
        targetTimeTransform.speed = sourceTimeTransform.speed;
      }

      return false;
    }

    public bool Redo()
    {
      return false;
    }

    public bool Undo()
    {
      return false;
    }
  }
}
