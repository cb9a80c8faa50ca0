/*
 * Replaces a layer's time transform with a given one and records the layer's "timeTransform"
 * property path, built once in the constructor from the layer's index in the clip. Do clones the
 * current transform into undoValues before copying the new one in, and Undo copies that clone
 * back, so Undo depends on an earlier Do.
 */
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Animation.TimeTransform;
using Entities.ExposedDetails;
using Entities.Persistence;

namespace EntitiesUserFunctions.Commands
{
    public class TimeTransformChangeCommand : ICommand
    {
        readonly BaseTimeActionLayer layer;
        readonly BaseTimeTransform timeTransform;

        public string doPath { get; }
        public string undoPath { get; }

        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public TimeTransformChangeCommand(
            World world,
            AnimationClip clip,
            BaseTimeActionLayer layer,
            BaseTimeTransform newTimeTransform)
        {
            this.layer = layer;
            this.timeTransform = newTimeTransform;
            var layerIndex = clip.GetLayers().IndexOf(layer);

            doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers", layerIndex, "timeTransform");                             
        }

        public bool Do()
        {
            // Captured on every Do, so a Redo records the transform that was current just before
            // it.
            undoValues = new object[] {layer.timeTransform.Clone()};

            layer.CopyTimeTransformFrom(timeTransform);
            doValues = new object[] {layer.timeTransform.Clone()};

            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // The stored clone is copied into the layer rather than assigned, and undoValues is
            // left as it was.
            layer.CopyTimeTransformFrom((BaseTimeTransform)undoValues[0]);
            return true;
        }
    }
}
