/*
 * Changes one public field of a constraint, picked by constraint type and field name, through
 * reflection, and records an exposed-property path that addresses the same field for listeners.
 * The constructor finds the first layer of the clip whose action holds a constraint of the given
 * type, stores that constraint and its index, and reads the field's value at that moment as the
 * undo value. Do builds the path according to the kind of layer and then writes the value; Redo
 * and Undo only write the new or old value and raise the change.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class SetConstraintPropertyCommand : ICommand
    {

        readonly IActorClip _clip;
        
        BaseConstraint _constraint;
        readonly string _fieldName;

        readonly object _setValue;
        /// <summary>
        /// Captured once in the constructor, so Undo restores the value from when the command was
        /// built, not from when Do ran.
        /// </summary>
        readonly object _previousValue;

        readonly BaseLayer _parentLayer;
        /// <summary>
        /// Position of the constraint in the action's constraint containers; it is part of the
        /// property path.
        /// </summary>
        readonly int _indexOf;

        public string doPath { get; set; }
        public string undoPath 
        {
            get { return doPath; }
        } 

        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public SetConstraintPropertyCommand(
            IActorClip clip,
            Type constraintType, 
            string fieldName, 
            object value)
        {
            _clip = clip ?? throw new ArgumentNullException(nameof(clip));
            _fieldName = fieldName;            
            _setValue = value;

            // GetIndex also assigns _constraint as a side effect, so it has to run before
            // GetValue.
            GetIndex(clip, constraintType, out _parentLayer, out _indexOf);
            _previousValue = GetValue();
        }

        public bool Do()
        {
            // A live reference layer gets a path rooted at its action, while an instance layer
            // gets a path rooted at the clip through its layer index; any other layer type throws
            // before any value is written.
            if (_parentLayer is LiveTimeActionReferenceLayer referenceLayer)
            {
                doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(referenceLayer.action, "constraints", "containers", _indexOf, "constraint", _fieldName);
                doValues = new[] {_setValue};
                undoValues = new[] {_previousValue};
            }
            else if (_parentLayer is TimeActionInstanceLayer instanceLayer)
            {
                // For example, an instance layer third in the clip's list gives layerItemIndex 2,
                // which goes in the path after "layers".
                var layerItemIndex = _clip.GetLayers().IndexOf(instanceLayer);
                doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(_clip, "layers", layerItemIndex, "timeAction", "constraints", "containers", _indexOf, "constraint", _fieldName);
                doValues = new[] {_setValue};
                undoValues = new[] {_previousValue};                
            }
            else
            {
                throw new NotSupportedException($"Parent layer is of an unsupported type '{_parentLayer.GetType()}'.");
            }
            
            SetValue(_setValue);

            _clip.RaiseChangeRequested();
            return true;
        }

        public bool Redo()
        {
            SetValue(_setValue);

            _clip.RaiseChangeRequested();
            return true;
        }

        public bool Undo()
        {
            SetValue(_previousValue);
            
            _clip.RaiseChangeRequested();
            return true;
        }

        private void GetIndex(IActorClip clip, Type constraintType, out BaseLayer parentLayer, out int indexOf)
        {
            // Layers are searched in list order and the first action that has a constraint of the
            // given type wins, even if later layers have one too.
            foreach (var layer in clip.GetLayers())
            {
                var action = layer.action;
                var constraint = action.baseConstraints.GetConstraintByType(constraintType);
                if (constraint != null)
                {
                    _constraint = constraint;
                    parentLayer = layer;

                    indexOf = action.baseConstraints.IndexOfConstraint(_constraint.guid);
                    
                    if (indexOf < 0)
                        throw new IndexOutOfRangeException("Given constraint does not belong to given clip.");
                    
                    return;
                }
            }

            // Reached only when no layer holds a constraint of the type; the constructor then
            // fails.
            throw new NullReferenceException("Given constraint does not belong to given clip.");
        }

        private void SetValue(object value)
        {
            // Type.GetField with only a name finds public instance fields; for a missing or
            // non-public name it returns null and the call throws a NullReferenceException.
            _constraint.GetType().GetField(_fieldName).SetValue(_constraint, value);
        }

        private object GetValue()
        {
            return _constraint.GetType().GetField(_fieldName).GetValue(_constraint);
        }
    }
}
