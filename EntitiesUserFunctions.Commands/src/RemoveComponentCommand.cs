/*
 * Removes a component from its entity and adds it back on undo, then repairs the component
 * references that pointed at it. Component references are looked up once, at construction, while
 * the component is still present. Undo re-points each of them at the component's guid and
 * deserializes it against the world. World dependencies are resolved after every removal and after
 * every re-add.
 */
using System;
using System.Collections.Generic;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// A command that removes a component from an entity. The command's undo/do path points to the <see cref="Entity"/>. 
    /// Doing the command calls <see cref="Entity.RemoveComponent(EntityComponent)"/> and undoing calls <see cref="Entity.AddComponent(EntityComponent)"/>
    /// </summary>
    /// <see cref="Entity"/>
    public class RemoveComponentCommand : ICommand, IListenForComponentReferences
    {
        EntityComponent component;
        Entities.Entity entity;
        public List<IComponentReference> affectedComponentRefs { get; set; }

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; }

        public object[] undoValues { get; }

        public RemoveComponentCommand(EntityComponent component)
        {
            // The lookup is by guid; when the entity has no world, the list is null and no
            // references are patched later.
            affectedComponentRefs = component.entity.world?.Indexer.GetEntityComponentReferences(component.guid);

            entity = component.entity;
            this.component = component; 

            // The do side carries only the guid to remove, while the undo side carries the whole
            // component so it can be added back.
            doValues = new object[] { this.component.guid };
            undoValues = new object[] { this.component };

            doPath = SerializedPropertyChange.BuildPath(this.component.entity.TotalPath, Entities.Entity.REMOVE_COMPONENT);
            undoPath = SerializedPropertyChange.BuildPath(this.component.entity.TotalPath, Entities.Entity.ADD_COMPONENT);
        }

        public bool Do()
        {
            if (entity != null)
            {
                entity.RemoveComponent(component);
                entity.world?.ResolveWorldDependencies();
                return true;
            }
            return false;
        }

        public bool Redo()
        {
            if (entity != null)
            {
                // Redo finds the component again by guid among the entity's current components and
                // returns false when no component with that guid is present.
                component = entity.components.Find(x => x.guid.Equals(component.guid));
                if (component != null)
                {
                    entity.RemoveComponent(component);
                    entity.world?.ResolveWorldDependencies();
                    return true;
                }
            }

            return false;
        }

        public bool Undo()
        {
            if (entity != null)
            {
                entity.AddComponent(component);
                UpdateAffectedComponentReferences();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each stored reference is given the component's guid and deserialized against the
        /// entity's world; world dependencies are resolved once after the loop.
        /// </summary>
        public void UpdateAffectedComponentReferences()
        {
            # region Patch affected references 
            if (affectedComponentRefs != null)
                for (int i = 0; i < affectedComponentRefs.Count; i++)
                {
                    var componentRef = affectedComponentRefs[i];
                    componentRef.External_UpdateId(component.guid);
                    componentRef.Deserialize(entity.world);
                }
            #endregion

            entity.world?.ResolveWorldDependencies();
        }
    }
}
