/*
 * Adds a component of a given type to an entity as an undoable command. Do creates the component
 * and keeps that instance, Undo removes it again, and Redo re-adds the same instance so its guid
 * stays the same. Both Undo and Redo first collect the world's component references that point at
 * that guid, then rewrite and re-deserialize them against the world and re-resolve world
 * dependencies. Do publishes the new component on the "addComponent" path, and Undo publishes its
 * guid on the "removeComponent" path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{
    public class AddComponentCommand : ICommand, IListenForComponentReferences
    {
        /// <summary>
        /// Set by Do and reused by Redo, so Redo must not run before Do. Undo replaces it with the
        /// instance actually found on the entity.
        /// </summary>
        private EntityComponent component;
        private readonly Entity entity;
        private readonly Type type;

        public List<IComponentReference> affectedComponentRefs { get; set; } = new List<IComponentReference>();

        public AddComponentCommand(Entity entity, Type type)
        {
            this.entity = entity ?? throw new ArgumentNullException(nameof(entity));
            this.type = type ?? throw new ArgumentNullException(nameof(type));
            doPath = SerializedPropertyChange.BuildPath(entity.TotalPath, "addComponent");
            undoPath = SerializedPropertyChange.BuildPath(entity.TotalPath, "removeComponent");
        }

        /// <inheritdoc />
        public string doPath { get; }

        /// <inheritdoc />
        public string undoPath { get; }

        /// <inheritdoc />
        public object[] doValues { get; private set; }

        /// <inheritdoc />
        public object[] undoValues { get; private set; }

        /// <inheritdoc />
        public bool Do()
        {
            // The instance is kept so that Redo re-adds this exact object rather than creating a
            // new one with a different guid.
            component = entity.AddComponent(type);
            doValues = new object[] { component };
            undoValues = new object[] { component.guid };
            return true;
        }

        /// <inheritdoc />
        public bool Redo()
        {
            // References are gathered by guid before the component is re-added. If the entity has
            // no world, this stays null and the update loop is skipped.
            affectedComponentRefs = entity.world?.Indexer.GetEntityComponentReferences(component.guid);
            entity.AddComponent(component);
            UpdateAffectedComponentReferences();
            return true;
        }

        /// <inheritdoc />
        public bool Undo()
        {   
            affectedComponentRefs = entity.world?.Indexer.GetEntityComponentReferences(component.guid);
            // The component is found by guid among the entity's current components rather than by
            // the stored instance. If no component has that guid, the method throws instead of
            // returning false.
            if (entity.components.Any(x => x.guid.Equals(component.guid)))
            {
                component = entity.components.First(x => x.guid.Equals(component.guid));
                entity.RemoveComponent(component);
                UpdateAffectedComponentReferences();
                return true;
            }

            throw new InvalidOperationException(
                $"{nameof(AddComponentCommand)} cannot find component with guid {component.guid} during undo");
        }

        /// <summary>
        /// Each reference gets the component's guid and is then deserialized against the world so
        /// it binds to the world's current state.
        /// </summary>
        public void UpdateAffectedComponentReferences()
        {
            if (affectedComponentRefs != null)
            {
                for (int i = 0, count = affectedComponentRefs.Count; i < count; i++)
                {
                    IComponentReference componentReference = affectedComponentRefs[i];
                    componentReference.External_UpdateId(component.guid);
                    componentReference.Deserialize(entity.world);
                }
            }

            // This runs even when no references were collected, so world dependencies are
            // re-resolved after every add or remove.
            entity.world!.ResolveWorldDependencies();
        }
    }
}
