/*
 * Sets a constraint of a given type active or inactive in a clip and restores its previous state
 * on undo. Do scans the clip's layers to find the constraint, record its old value and build a
 * property path. That path is relative to the action or to the clip, depending on the layer type.
 * Redo and Undo reuse the constraint found by Do and never scan again, so they do nothing and
 * return false until a Do has found one.
 */
using System;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class SetActiveConstraintCommand : ICommand
    {
        readonly IClip _clip;
        readonly Type _type;

        BaseConstraint _constraint;

        readonly bool _setValue;

        bool _previousValue;

        public string doPath { get; set; }

        /// <summary>
        /// Undo shares the path Do built, and only the values differ.
        /// </summary>
        public string undoPath { get { return doPath; } }

        public object[] doValues { get;  set; }

        public object[] undoValues { get;  set; }

        public SetActiveConstraintCommand(IClip clip, Type constraintType, bool active)
        {
            // Types that are not subclasses of BaseConstraint are rejected here, before any state
            // is set.
            if (!constraintType.IsSubclassOf(typeof(BaseConstraint)))
            {
                throw new Exception("Incorrect constraint type : " + constraintType.ToString() + " is not sub class of BaseConstraint");
            }

            _clip = clip ?? throw new ArgumentNullException(nameof(clip));

            _setValue = active;
            _type = constraintType;
        }

        public bool Do()
        {
            // Every layer is scanned, and each match overwrites the last. The constraint, path and
            // values all come from the last supported layer that has this constraint type.
            foreach (var layer in _clip.GetLayers())
            {
                var constraint = layer.action.baseConstraints.GetConstraintByType(_type);
                // Only live time-action reference layers and time-action instance layers take
                // part; any other layer type is skipped even when it has the constraint.
                if (constraint != null && (layer is LiveTimeActionReferenceLayer || layer is TimeActionInstanceLayer))
                {
                    _constraint = constraint;
                    // The old value is read before the constraint is changed, so Undo can restore
                    // it.
                    _previousValue = _constraint.isConstraintActive;

                    if (layer is LiveTimeActionReferenceLayer timeLayer)
                    {
                        var constraintContainerIndex = timeLayer.action.baseConstraints.IndexOfConstraint(constraint.guid);

                        // For a live reference layer, the path starts from the layer's action and
                        // addresses the constraint by its container index.
                        doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(timeLayer.action, new object[] { "constraints", "containers", constraintContainerIndex, "constraint", nameof(constraint.isConstraintActive) });
                        doValues = new object[] { _setValue };
                        undoValues = new object[] { _previousValue };
                    }

                    if ((layer as TimeActionInstanceLayer) is var timeActionInstanceLayer && timeActionInstanceLayer != null)
                    {
                        var index = _clip.GetLayers().IndexOf(timeActionInstanceLayer);
                        var actionConstraintContainerIndex = timeActionInstanceLayer.action.baseConstraints.IndexOfConstraint(constraint.guid);

                        // For an instance layer, the path starts from the clip. A constraint at
                        // container index 2 in layer 3 gives layers, 3, timeAction, constraints,
                        // containers, 2, constraint, isConstraintActive.
                        doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(_clip, new object[] { "layers", index, "timeAction", "constraints", "containers", actionConstraintContainerIndex, "constraint", nameof(constraint.isConstraintActive) });

                        doValues = new object[] { _setValue };
                        undoValues = new object[] { _previousValue };
                    }

                }
            }

            // When no supported layer holds the constraint type, the fields stay unset and Do
            // returns false without changing anything.
            if (_constraint != null && doPath != null && doValues != null && undoValues != null)
            {
                _constraint.isConstraintActive = _setValue;
                _clip.RaiseChangeRequested();
                return true;
            }
            return false;
        }

        public bool Redo()
        {
            // Redo sets the value on the constraint object that Do found and does not rescan the
            // layers.
            if (_constraint != null)
            {
                _constraint.isConstraintActive = _setValue;
                _clip.RaiseChangeRequested();
                return true;
            }
            return false;
        }

        public bool Undo()
        {
            if (_constraint != null)
            {
                // Undo restores the value that was read during the scan, before Do changed it.
                _constraint.isConstraintActive = _previousValue;
                _clip.RaiseChangeRequested();
                return true;
            }
            return false;
        }
    }
}
