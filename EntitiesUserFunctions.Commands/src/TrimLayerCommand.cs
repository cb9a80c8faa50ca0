/*
 * Trims a time-action layer to a new range: the range is converted into action time, the layer's
 * ActionTimeTransform builds a trimmed transform for that span, and the new transform and range
 * are copied into the layer. Do saves the old transform and range, and Undo copies them back, each
 * recording alternating path and value entries and raising the layer change. The static path
 * helper is also used by TimeStretchLayerCommand, so it is the one place that names a layer's
 * range and timeTransform properties. Only ActionTimeTransform layers are supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Animation.TimeTransform;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands
{
    public class TrimLayerCommand : ICommand
    {
        readonly World world;
        readonly AnimationClip clip;
        readonly TimeRangeLong range;
        readonly BaseTimeActionLayer layer;

        TimeRangeLong oldRange;
        BaseTimeTransform oldTrimmedTimeTransform;

        public string doPath
        {
            get { return "MultiplePropertiesPrefix"; }
        }

        public string undoPath
        {
            get { return "MultiplePropertiesPrefix"; }
        }

        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public TrimLayerCommand(
            World world,
            AnimationClip clip,
            BaseTimeActionLayer layer,
            TimeRangeLong range)
        {
            this.layer = layer;
            this.clip = clip;
            this.world = world;
            this.range = range;
        }

        /// <summary>
        /// Both paths use the layer's current index in the clip, so they are rebuilt on every Do
        /// and Undo instead of being cached. The method always returns true.
        /// </summary>
        public static bool RangeAndTimeTransformPathsForLayer(
            World world,
            AnimationClip clip,
            BaseTimeActionLayer layer,
            out string rangePath,
            out string timetransformPath)
        {
            var index = clip.GetLayers().IndexOf(layer);
            rangePath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers", index, "range");
            timetransformPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers", index, "timeTransform");
            return true;
        }

        public bool Do()
        {
            var doValuesList = new List<object>();

            string rangePath, timetransformPath;
            RangeAndTimeTransformPathsForLayer(world, clip, layer, out rangePath, out timetransformPath);

            if (layer.timeTransform is ActionTimeTransform actionTimeTransform)
            {
                oldTrimmedTimeTransform = layer.timeTransform.Clone() as BaseTimeTransform;
                // The clone keeps the stored clip-time range unchanged, since ToActionTime
                // rewrites its argument in place.
                var timetransformRange = range.Clone();
                // The conversion uses the layer's transform before it is replaced, so the trimmed
                // span is measured in the action time the layer currently plays.
                layer.ToActionTime(ref timetransformRange);
                var newTimeTransform = actionTimeTransform.GenerateNewTrimmed(timetransformRange);
                layer.CopyTimeTransformFrom(newTimeTransform);
                doValuesList.Add(timetransformPath);
                doValuesList.Add(new[] { newTimeTransform.Clone() });
            }
            else
            {
                // Thrown before anything is changed, so a failed Do leaves the layer as it was.
                throw new Exception("Layer " + layer.FriendlyName + " using unsupported TimeTransform for trim");
            }

            // The old range is copied into a new TimeRangeLong before CopyRangeFrom overwrites the
            // layer's range.
            oldRange = new TimeRangeLong(layer.range);
            layer.CopyRangeFrom(range);
            doValuesList.Add(rangePath);
            doValuesList.Add(new[] { layer.range.Clone() });

            doValues = doValuesList.ToArray();

            layer.RaiseChangeRequested();
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            var undoValuesList = new List<object>();

            string rangePath, timetransformPath;
            RangeAndTimeTransformPathsForLayer(world, clip, layer, out rangePath, out timetransformPath);

            // The range is restored first and then the transform, so each recorded entry reflects
            // the state actually written.
            layer.CopyRangeFrom(oldRange);
            undoValuesList.Add(rangePath);
            undoValuesList.Add(new[] { layer.range.Clone() });

            layer.CopyTimeTransformFrom(oldTrimmedTimeTransform);
            undoValuesList.Add(timetransformPath);
            undoValuesList.Add(new[] { layer.timeTransform.Clone() });

            undoValues = undoValuesList.ToArray();
            layer.RaiseChangeRequested();
            return true;
        }
    }
}
