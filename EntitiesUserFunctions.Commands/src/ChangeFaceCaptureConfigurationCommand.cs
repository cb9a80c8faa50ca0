/*
 * Changes the face correction configuration of the first FaceCaptureConstraint in an actor clip.
 * The constructor finds the layer and constraint, builds the property path, and saves the new and
 * the current configuration. Do and Undo only apply one of the saved values.
 */
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.ExposedDetails;
using Entities.Helper;
using System;

namespace EntitiesUserFunctions.Commands
{
    public class ChangeFaceCaptureConfigurationCommand : ICommand
    {
        private readonly FaceCaptureConstraint _constraint;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        /// <summary>
        /// Throws if no layer uses the constraint type, or if the layer found has none in its
        /// action.
        /// </summary>
        public ChangeFaceCaptureConfigurationCommand(IActorClip clip, FaceCorrectionConfiguration configuration)
        {
            BaseLayer layer;
            if (!clip.TryGetFirstLayerUsingConstraint<FaceCaptureConstraint>(out layer))
            {
                throw new InvalidOperationException($"No layer in {clip.Name} contains a FaceCaptureConstraint");
            }

            _constraint = layer.action.GetFirstConstraintByType<FaceCaptureConstraint>() ?? throw new InvalidOperationException($"Layer {layer.FriendlyName} in {clip.Name} does not contain a FaceCaptureConstraint");


            // A live reference layer gets a path rooted at its action. An instance layer gets a
            // path rooted at the clip, through its layer index. Any other layer type leaves doPath
            // and undoPath null.
            if (layer is LiveTimeActionReferenceLayer liveLayer)
            {
                var constraintIndex = layer.action.baseConstraints.IndexOfConstraint(_constraint.guid);
                doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(layer.action, new object[] { "constraints", "containers", constraintIndex, "constraint", "Configuration" });
            }
            else if (layer is TimeActionInstanceLayer snapshotLayer)
            {
                var layerIndex = clip.GetLayers().IndexOf(snapshotLayer);
                var constraintIndex = layer.action.baseConstraints.IndexOfConstraint(_constraint.guid);
                doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, new object[] { "layers", layerIndex, "timeAction", "constraints", "containers", constraintIndex, "constraint", "Configuration" });
            }

            doValues = new object[] { configuration };
            // Reads the configuration at construction time, so Undo returns to the value held
            // then, not the value when Do ran.
            undoValues = new object[] { _constraint.Configuration };
        }

        public bool Do()
        {
            _constraint.SetConfiguration((FaceCorrectionConfiguration)doValues[0]);

            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _constraint.SetConfiguration((FaceCorrectionConfiguration)undoValues[0]);

            return true;
        }
    }
}
