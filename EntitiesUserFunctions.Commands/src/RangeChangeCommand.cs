/*
 * Changes one layer's time range in a clip and restores the previous range on undo. The property
 * path addresses the layer by its index in the clip's layer list.
 */
using System;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.ExposedDetails;
using Entities.Helper;

namespace EntitiesUserFunctions.Commands
{
    public class RangeChangeCommand : ICommand
    {
        readonly BaseLayer _layer;
        readonly TimeRangeLong _range;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; set; }

        public object[] undoValues { get; set; }

        public RangeChangeCommand(AnimationClip clip, BaseLayer layer, TimeRangeLong newRange)
        {
            _layer = layer;
            _range = new TimeRangeLong(newRange);

            // The index is taken once, at construction, and the path built from it is reused by
            // every later call.
            int idx = clip.GetLayers().IndexOf(layer);
            doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, new object[] { "layers", idx, nameof(layer.range) });
        }

        public bool Do()
        {
            // A clone of the range is taken before CopyRangeFrom changes it, so undoValues keeps
            // the old range; doValues is cloned the same way after the change.
            undoValues = new[] { _layer.range.Clone() };

            _layer.CopyRangeFrom(_range);

            doValues = new[] { _layer.range.Clone() };

            _layer.RaiseChangeRequested();

            return true;
        }

        public bool Redo()
        {
            return Do();
        }


        public bool Undo()
        {
            // Undo copies the saved range back onto the layer and raises a change.
            _layer.CopyRangeFrom((TimeRangeLong)undoValues[0]);

            _layer.RaiseChangeRequested();

            return true;
        }

    }
}
