/*
 * Stretches a time-action layer to a new range while keeping the same span of its action: the
 * action playback speed is scaled by the ratio of old to new duration and the new range is copied
 * in. Do saves the old time transform and range, applies the new ones and records alternating path
 * and value entries for each; Undo copies the saved range and transform back and records them the
 * same way. The property paths come from TrimLayerCommand, so both commands address a layer's
 * range and timeTransform identically. Only ActionTimeTransform layers are supported.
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
    public class TimeStretchLayerCommand : ICommand
    {
        readonly World world;
        readonly AnimationClip clip;
        readonly TimeRangeLong range;
        readonly BaseTimeActionLayer layer;

        TimeRangeLong oldRange;
        /// <summary>
        /// A clone of the transform before the stretch; Undo copies it back into the layer.
        /// </summary>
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

        public TimeStretchLayerCommand(
            World world,
            AnimationClip clip,
            BaseTimeActionLayer layer, 
            TimeRangeLong range)
        {
            this.layer = layer;
            this.layer = layer;
            this.clip = clip;
            this.world = world;
            this.range = range;
        }

        public bool Do()
        {
            var doValuesList = new List<object>();

            string rangePath, timetransformPath;
            TrimLayerCommand.RangeAndTimeTransformPathsForLayer(world, clip, layer, out rangePath, out timetransformPath);

            var rangeDuration = layer.range.duration.GetSeconds();
            // The multiplier is old duration over new duration in seconds, and falls back to 1
            // when the new range is 0.0001 s or shorter to avoid dividing by a tiny value. For
            // example, a 2 s layer stretched to 4 s gives 0.5, so the action plays at half speed
            // and its same start-to-end span fills the longer range.
            float stretchMultiplier = range.nonNegativeDuration.GetSeconds() > 0.0001f ? rangeDuration / range.duration.GetSeconds() : 1f;

            if (layer.timeTransform is ActionTimeTransform actionTimeTransform)
            {
                // Start, end and loop are copied unchanged; only the speed is scaled.
                ActionTimeTransform newTimeTransform = new ActionTimeTransform
                {
                    actionStart = actionTimeTransform.actionStart,
                    actionEnd = actionTimeTransform.actionEnd,
                    speed = actionTimeTransform.speed * stretchMultiplier,
                    loop = actionTimeTransform.loop
                };
                // The old transform is cloned before CopyTimeTransformFrom overwrites the layer's
                // copy.
                oldTrimmedTimeTransform = layer.timeTransform.Clone() as BaseTimeTransform;
                layer.CopyTimeTransformFrom(newTimeTransform);
                doValuesList.Add(timetransformPath);
                doValuesList.Add(new[] { layer.timeTransform.Clone() });
            }
            else
            {
                throw new Exception("Layer " + layer.FriendlyName + " using unsupported TimeTransform for Time stretch ");
            }

            // The range is stored after the time-transform step, so an unsupported transform
            // throws before either value changes.
            oldRange = new TimeRangeLong(layer.range);
            layer.CopyRangeFrom(range);
            doValuesList.Add(rangePath);
            // Each value is cloned and wrapped in a one-element array so listeners get a snapshot
            // rather than the layer's live object.
            doValuesList.Add(new[] { layer.range.Clone() });

            doValues = doValuesList.ToArray();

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
            TrimLayerCommand.RangeAndTimeTransformPathsForLayer(world, clip, layer, out rangePath, out timetransformPath);

            // Undo restores the range before the transform, the reverse order of Do, and records
            // each restored value after applying it.
            layer.CopyRangeFrom(oldRange);
            undoValuesList.Add(rangePath);
            undoValuesList.Add(new[] { layer.range.Clone() });

            layer.CopyTimeTransformFrom(oldTrimmedTimeTransform);
            undoValuesList.Add(timetransformPath);
            undoValuesList.Add(new[] { layer.timeTransform.Clone() });

            undoValues = undoValuesList.ToArray();

            return true;
        }
    }
}
