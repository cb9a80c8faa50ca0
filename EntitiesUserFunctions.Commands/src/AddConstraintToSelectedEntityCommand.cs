/*
 * Adds a constraint on its own new layer of a clip. Do builds a TimeActionInstanceLayer named
 * after the constraint type with the clip's main target, and registers keys for the target and
 * source animatables in the layer's action. It then creates the constraint with its source and
 * constrained references and appends the layer to the clip. Do returns true, with doPath naming
 * the clip's "layers" property with "#Add" and doValues holding the new layer, so the manager
 * publishes the addition.
 */
using System;
using EntitiesUserFunctions.Interfaces;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Animation.Constraints;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class AddConstraintToSelectedEntityCommand : ICommand
    {
        private readonly AnimatableComponent targetAnimatable;
        private readonly EntityComponent targetComponent;
        private readonly AnimatableComponent sourceAnimatable;
        private readonly EntityComponent sourceComponent;
        private readonly Type type;
        private readonly BaseClip clip;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; set; }

        public object[] undoValues { get; }
        

        public AddConstraintToSelectedEntityCommand(BaseClip clip, Type type, AnimatableComponent targetAnimatable, EntityComponent targetComponent, AnimatableComponent sourceAnimatable, EntityComponent sourceComponent)
        {
            this.clip = clip;
            this.targetAnimatable = targetAnimatable;
            this.targetComponent = targetComponent;
            this.sourceAnimatable = sourceAnimatable;
            this.sourceComponent = sourceComponent;
            this.type = type;
            
            // The path is built from the clip's unique property path for "layers", with "#Add"
            // appended.
            doPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers") + "#Add";
        }

        public bool Do()
        {
            //Add a new Layer
            TimeActionInstanceLayer layer = new TimeActionInstanceLayer(type.Name + " Layer");
            layer.mainTarget.component = clip.mainTarget.component;
            
            //Set up the layer action references keys
            TimeAction action = (TimeAction)layer.action;
            string targetAnimatableKey, sourceAnimatableKey;
            if (clip.mainTarget.component == targetAnimatable)
            {
                // An animatable that is the clip's main target uses the fixed key "*MainTarget*"
                // and gets no extra reference, because the layer's main target is already that
                // component.
                targetAnimatableKey = "*MainTarget*";
            }
            else
            {
                // Other animatables are keyed by entity name; a source whose name matches a
                // different target animatable gets a distinct key.
                targetAnimatableKey = targetAnimatable.entity.name;
                action.AddReference(targetAnimatableKey);
                // The lookup relies on AddReference having created an entry with this key in the
                // layer's animatables, whose target is then set.
                layer.animatables.Find(x => x.key == targetAnimatableKey).target.component = targetAnimatable;
            }

            if (clip.mainTarget.component == sourceAnimatable)
            {
                sourceAnimatableKey = "*MainTarget*";
            }
            else
            {
                sourceAnimatableKey = sourceAnimatable.entity.name;
                // Example: if the target and a different source animatable both belong to entities
                // named "Arm", the source is keyed "Arm (Source)".
                if (sourceAnimatable != targetAnimatable && sourceAnimatableKey == targetAnimatableKey)
                {
                    sourceAnimatableKey += " (Source)";
                }
                action.AddReference(sourceAnimatableKey);
                layer.animatables.Find(x => x.key == sourceAnimatableKey).target.component = sourceAnimatable;
            }

            //Create correct Constraint Type
            BaseConstraint constraint = (BaseConstraint) Activator.CreateInstance(type);
            // The references are set after the constraint is added to the action, on the same
            // instance.
            action.AddConstraint(constraint);
            
            // Each path is relative to its own animatable, and each key is the one chosen above.
            constraint.SetComponentReference(ConstraintComponentType.Source, sourceAnimatable.GetPathForComponent(sourceComponent), sourceAnimatableKey);
            constraint.SetComponentReference(ConstraintComponentType.Constrained,
                targetAnimatable.GetPathForComponent(targetComponent), targetAnimatableKey);

            // The layer is added to the clip only when fully configured, and it becomes the
            // published value.
            clip.AddLayer(layer);
            doValues = new[] { layer };
            return true;
        }

        public bool Redo()
        {
            return false;
        }

        public bool Undo()
        {
            return false;
        }
    }
}
