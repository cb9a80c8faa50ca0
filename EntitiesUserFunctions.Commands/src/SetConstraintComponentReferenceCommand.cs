/*
 * Points a constraint's component reference at a different entity component by rewriting the
 * reference's animatable key and component path. Do checks that the reference belongs to the
 * constraint and the constraint to the layer's action, finds the nearest parent
 * AnimatableComponent, and registers that animatable in the action when the layer holds no key for
 * it. Undo restores the old key and path and removes any reference Do added; Redo reapplies the
 * new pair and re-adds it. Do must run first, since it fills the old and new values that the other
 * two methods use.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Helper;
using Entities.Components;
using Entities.Components.Animation;
namespace EntitiesUserFunctions.Commands
{
    public class SetConstraintComponentReferenceCommand : ICommand
    {

        BaseLayer _layer;
        BaseAction _action;
        BaseConstraint _constraint;
        EntityComponent _entitycomponent;
        IConstraintComponentReference _componentReference;
        AnimatableComponent _animatable;
        /// <summary>
        /// True only when Do had to register the animatable under a new key, so that Undo removes
        /// just what this command added.
        /// </summary>
        bool _animatableKeyAdded;
        

        string _newcomponentpath;
        string _newanimatablekey;

        string _oldcomponentpath;
        string _oldanimatablekey;

        public string doPath { get; }
        public string undoPath { get; }

        public object[] doValues { get; }
        public object[] undoValues { get; }

        public SetConstraintComponentReferenceCommand(BaseLayer layer, BaseConstraint constraint, IConstraintComponentReference componentReference, EntityComponent entityComponent)
        {
            _layer = layer;
            _constraint = constraint;
            _entitycomponent = entityComponent;
            _componentReference = componentReference;
        }

        /// <summary>
        /// This overload takes the component from the entity by the type the reference asks for,
        /// and throws if the entity has none.
        /// </summary>
        public SetConstraintComponentReferenceCommand(BaseLayer layer, BaseConstraint constraint, IConstraintComponentReference componentReference, Entity entity)
        {
            _layer = layer;
            _constraint = constraint;
            _componentReference = componentReference;
            _entitycomponent = entity.GetComponent(componentReference.GetComponentReferenceType());
            
            if (_entitycomponent == null)
                throw new Exception("Entity is missing required component by componentReference");
        }

        /// <summary>
        /// Walks the constraint's public properties whose type, as the helper reports it, equals
        /// the reference's runtime type, and returns true when one of them holds this exact
        /// reference object (reference equality, not value equality).
        /// </summary>
        bool ConstraintContainsReference(BaseConstraint constraint, IConstraintComponentReference constraintComponentReference)
        {


            foreach (var member in constraint.GetType().GetProperties())
            {
                if (Entities.Helper.ReflectionHelper.GetObjectType(member) == constraintComponentReference.GetType())
                    if (member.GetValue(constraint) == constraintComponentReference)
                        return true;
            }
            return false;
        }


        public bool Do()
        {
            // The previous key and path are saved before any check, so they reflect the reference
            // as it was when Do started.
            _oldcomponentpath = _componentReference.componentPath;
            _oldanimatablekey = _componentReference.animatableKey;

            _action = _layer.action;
            
            
            
            if (!ConstraintContainsReference(_constraint, _componentReference))
                throw new Exception("ConstraintComponenetReference is not owned by Constraint ");

            if (_action.GetConstraintById(_constraint.guid) == null)
                throw new Exception("Constraint is not part of Action");
                
            // The search goes from the component's entity up through its parents, and the first
            // AnimatableComponent found becomes the root of the new component path.
            _animatable = _entitycomponent.entity.GetComponentInParent<AnimatableComponent>();
            if (_animatable == null)
                throw new Exception("Animatable not found for " + _entitycomponent.Name);

            // The path is relative to that animatable, which the animatable key identifies.
            _newcomponentpath = _animatable.GetPathForComponent(_entitycomponent);

            // An existing key for this animatable on the layer is reused; otherwise the key is
            // added to the action's references.
            if (_layer.TryGetKeyForAnimatable(_animatable, out _newanimatablekey))
            {
                _animatableKeyAdded = false;
            }
            else
            {
                _action.AddReference(_newanimatablekey, _animatable);
                _animatableKeyAdded = true;
            }
            _componentReference.SetPath(_newanimatablekey, _newcomponentpath);
            return false;
        }

        public bool Redo()
        {
            _componentReference.SetPath(_newanimatablekey, _newcomponentpath);
            if (_animatableKeyAdded)
                _action.AddReference(_newanimatablekey, _animatable);

            return false;
        }

        public bool Undo()
        {
            _componentReference.SetPath(_oldanimatablekey, _oldcomponentpath);
            if (_animatableKeyAdded)
                _action.RemoveReference(_newanimatablekey);

            return false;
        }
    }
}
