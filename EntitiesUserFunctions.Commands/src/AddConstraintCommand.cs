/*
 * Adds a BaseConstraint subtype to a layer's action, binding a constrained component and
 * optionally a source component. Each binding is a path relative to the component's
 * AnimatableComponent and the key under which the layer references that animatable. Do resolves or
 * creates the layer, adds animatable references the layer lacks, and records the constraint guid,
 * paths, keys and which references it added itself. Undo removes the constraint by guid and only
 * those added references. Redo builds a fresh constraint with the same guid from the recorded
 * state. All three methods return false, so EntitiesCommandManager raises no property change for
 * this command.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.ExposedDetails;
using Serilog;

namespace EntitiesUserFunctions.Commands
{
    public class AddConstraintCommand : ICommand
    {
        private readonly AnimationClip _take;
        private BaseLayer _layer;
        private BaseAction _action;
        private string _constrainedAnimatableKey = "";
        /// <summary>
        /// Empty strings mean no source was bound; Redo relies on this to decide whether to restore
        /// a source reference.
        /// </summary>
        private string _sourceAnimatableKey = "";
        /// <summary>
        /// These flags are true only when Do added the reference itself, so Undo and Redo touch
        /// only those references and leave earlier ones in place.
        /// </summary>
        private bool _constrainedAnimatableKeyAdded = false;
        private bool _sourceAnimatableKeyAdded = false;
        private AnimatableComponent _constrainedAnimatable;
        private AnimatableComponent _sourceAnimatable;
        private readonly EntityComponent _constrainedComponent;
        private readonly EntityComponent _sourceComponent;
        private readonly bool _doSnap;
        private readonly Type _type;
        private Guid _constraintguid;
        private string _constrainedComponentPath = "";
        private string _sourceComponentPath = "";

        /// <summary>
        /// The constraint is looked up by its recorded guid in the current action. The result is
        /// null while no action is known.
        /// </summary>
        public BaseConstraint FindConstraint() => _action?.baseConstraints.GetConstraintById(_constraintguid);
        private readonly ILogger _logger;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        public AddConstraintCommand(AnimationClip take, BaseLayer layer, Type type,
            EntityComponent constrainedComponent, EntityComponent sourceComponent = null, bool doSnap = false)
        {
            _constrainedComponent = constrainedComponent;
            _sourceComponent = sourceComponent;
            _take = take;
            _layer = layer;
            _action = layer?.action;
            _type = type;
            _doSnap = doSnap;
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<AddConstraintCommand>();
        }
        
        public bool Do()
        {
            AnimatableComponent constrainedAnimatable =
                _constrainedComponent.entity.GetComponentInParent<AnimatableComponent>();
            if (constrainedAnimatable is null)
            {
                _logger.Error($"Constrained entity {_constrainedComponent.entity.name} is not animatable");
                return false;
            }
            _constrainedAnimatable = constrainedAnimatable;

            // With no layer passed in, the last layer on the take whose main target is this
            // animatable is reused. If there is none, a new "Constraint Data" layer targeting it
            // is added to the take.
            if (_layer is null)
            {
                _layer = _take.GetLayers().FindLast(x => x.mainTarget.component == constrainedAnimatable);
                if (_layer is null)
                {
                    _layer = new TimeActionInstanceLayer("Constraint Data");
                    _layer.mainTarget.SetComponentSilently(constrainedAnimatable);
                    _take.AddLayer(_layer);
                }

                _action = _layer.action;
            }

            // IsSubclassOf is false for BaseConstraint itself, so only derived types pass.
            if (!_type.IsSubclassOf(typeof(BaseConstraint)))
            {
                throw new Exception("Type must be subclass of BaseConstraint");
            }

            BaseConstraint constraint = Activator.CreateInstance(_type) as BaseConstraint;
            // The guid is captured so Undo can find the constraint's container and Redo can
            // recreate the constraint under the same id.
            _constraintguid = constraint.guid;
            // The runtime types are compared exactly, so a subclass of the expected component type
            // does not match.
            if (_constrainedComponent.GetType() != constraint.GetConstraintComponentType())
            {
                throw new Exception("Constraint Type does not match ConstrainedComponent type");
            }

            _constrainedComponentPath =
                constrainedAnimatable.GetPathForComponent(_constrainedComponent);
                _constrainedAnimatableKeyAdded = false;
                // When the layer has no key for the animatable, the out value is still used as the
                // key of the new reference, and the flag records the addition.
                if(!_layer.TryGetKeyForAnimatable(constrainedAnimatable, out _constrainedAnimatableKey))
                {
                    _action.AddReference(_constrainedAnimatableKey, constrainedAnimatable);
                    _constrainedAnimatableKeyAdded = true;
                }

            constraint.SetComponentReference(_constrainedComponentPath, _constrainedAnimatableKey);

            if (_sourceComponent is not null)
            {
                // The source side is checked against GetSourceComponentType for the Source slot,
                // not against the constrained type.
                if (_sourceComponent.GetType() != constraint.GetSourceComponentType(ConstraintComponentType.Source))
                {
                    throw new Exception("Constraint Type does not match SourceComponent type");
                }

                _sourceAnimatable = _sourceComponent.entity.GetComponentInParent<AnimatableComponent>();
                if (_sourceAnimatable is null)
                {
                    _logger.Error($"Source entity {_sourceComponent.entity.name} is not animatable");
                    return false;
                }

                _sourceComponentPath = _sourceAnimatable.GetPathForComponent(_sourceComponent);

                _sourceAnimatableKeyAdded = false;
                if(!_layer.TryGetKeyForAnimatable(_sourceAnimatable, out _sourceAnimatableKey)) 
                {
                    _action.AddReference(_sourceAnimatableKey, _sourceAnimatable);
                    _sourceAnimatableKeyAdded = true;
                }

                constraint.SetComponentReference(ConstraintComponentType.Source, _sourceComponentPath,
                    _sourceAnimatableKey);

                // Snapping happens only when a source is bound, and it receives the layer's
                // animatables as an array.
                if (_doSnap) constraint.Snap(_layer.animatables.ToArray());
            }

            // The constraint is added to the action only after all of its references are set.
            _action.AddConstraint(constraint);
            return false;
        }

        public bool Redo()
        {
            // A new instance is created rather than reusing the undone one. SetGuid restores the
            // recorded id so later Undo and FindConstraint still locate it.
            BaseConstraint newConstaint = Activator.CreateInstance(_type) as BaseConstraint;
            newConstaint.SetGuid(_constraintguid);
            //add them as we remove them on undo assuming that the animatables wont be insert yet
            newConstaint.SetComponentReference(_constrainedComponentPath, _constrainedAnimatableKey);
            if (_constrainedAnimatableKeyAdded)
                _action.AddReference(_constrainedAnimatableKey, _constrainedAnimatable);

            // Both strings are non-empty only when Do bound a source.
            if (_sourceComponentPath.Length > 0 && _sourceAnimatableKey.Length > 0)
            {
                newConstaint.SetComponentReference(ConstraintComponentType.Source, _sourceComponentPath,
                    _sourceAnimatableKey);
                if (_sourceAnimatableKeyAdded)
                    _action.AddReference(_sourceAnimatableKey, _sourceAnimatable);

                if (_doSnap) newConstaint.Snap(_layer.animatables.ToArray());
            }

            _action.AddConstraint(newConstaint);
            return false;
        }

        public bool Undo()
        {
            // The constraint's container is found by guid and removed, and then only the
            // references Do added are removed.
            ConstraintContainer constraintContainer = _action.GetConstraintContainerById(_constraintguid);
            _action.baseConstraints.RemoveConstraintContainer(constraintContainer);
            if (_constrainedAnimatableKeyAdded)
                _action.RemoveReference(_constrainedAnimatableKey);
            if (_sourceAnimatableKeyAdded)
                _action.RemoveReference(_sourceAnimatableKey);
            return false;
        }
    }
}
