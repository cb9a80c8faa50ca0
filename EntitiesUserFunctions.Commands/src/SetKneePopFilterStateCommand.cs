/*
 * Turns the twist-and-pop smoothing flag on or off on the first LocomotionConstraint found in a
 * clip's layers. The constructor finds that constraint, its layer and its index among the action's
 * constraints, and reads the current flag as the undo value. Do builds an exposed-property path
 * for the flag whose root depends on the kind of layer, sets both value arrays and writes the
 * flag; Redo and Undo write the new or old flag and raise the clip change.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class SetKneePopFilterStateCommand : ICommand
    {
        readonly IActorClip _clip;
        
        LocomotionConstraint _constraint;

        readonly bool _setValue;
        /// <summary>
        /// Read in the constructor, so Undo brings back the flag as it was when the command was
        /// built.
        /// </summary>
        readonly bool _previousValue;

        readonly BaseLayer _parentLayer;
        readonly int _indexOf;

        public string doPath { get; set; }
        public string undoPath 
        {
            get { return doPath; }
        } 

        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public SetKneePopFilterStateCommand(
            IActorClip clip,
            bool active)
        {
            _clip = clip ?? throw new ArgumentNullException(nameof(clip));            
            _setValue = active;

            // GetIndex assigns _constraint, which is read on the next line.
            GetIndex(clip, out _parentLayer, out _indexOf);
            _previousValue = _constraint.useTwistNPopSmoothing;
        }

        public bool Do()
        {
            // The path for a live reference layer starts at its action; for an instance layer it
            // starts at the clip and goes through the layer's index and its timeAction, and any
            // other layer type throws before the flag is touched.
            if (_parentLayer is LiveTimeActionReferenceLayer referenceLayer)
            {
                doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(referenceLayer.action, "constraints", "containers", _indexOf, "constraint", "useTwistNPopSmoothing");
                doValues = new object[] {_setValue};
                undoValues = new object[] {_previousValue};
            }
            else if (_parentLayer is TimeActionInstanceLayer instanceLayer)
            {
                // This index is the layer's position in the clip's layer list and ends up in the
                // property path.
                var layerItemIndex = _clip.GetLayers().IndexOf(instanceLayer);
                doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(_clip, "layers", layerItemIndex, "timeAction", "constraints", "containers", _indexOf, "constraint", "useTwistNPopSmoothing");
                doValues = new object[] {_setValue};
                undoValues = new object[] {_previousValue};                
            }
            else
            {
                throw new NotSupportedException($"Parent layer is of an unsupported type '{_parentLayer.GetType()}'.");
            }
            
            _constraint.useTwistNPopSmoothing = _setValue;

            _clip.RaiseChangeRequested();
            return true;
        }

        public bool Redo()
        {
            _constraint.useTwistNPopSmoothing = _setValue;

            _clip.RaiseChangeRequested();
            return true;
        }

        public bool Undo()
        {
            _constraint.useTwistNPopSmoothing = _previousValue;
            
            _clip.RaiseChangeRequested();
            return true;
        }

        private void GetIndex(IActorClip clip, out BaseLayer parentLayer, out int indexOf)
        {
            foreach (var layer in clip.GetLayers())
            {
                var action = layer.action;
                // The lookup is by exact constraint type and the result is cast, so a null result
                // moves the search on to the next layer.
                var constraint = action.baseConstraints.GetConstraintByType(typeof(LocomotionConstraint)) as LocomotionConstraint;
                if (constraint != null)
                {
                    _constraint = constraint;
                    parentLayer = layer;

                    // The index comes from the constraint's guid; a negative result means the
                    // container list has no entry for it, and the constructor throws.
                    indexOf = action.baseConstraints.IndexOfConstraint(_constraint.guid);
                    
                    if (indexOf < 0)
                        throw new IndexOutOfRangeException("Given constraint does not belong to given clip.");
                    
                    return;
                }
            }

            throw new NullReferenceException("Given constraint does not belong to given clip.");
        }
    }
}
