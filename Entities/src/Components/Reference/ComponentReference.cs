using System;
using System.Runtime.Serialization;
using MessagePack;
using Entities.Persistence.IWorld;

namespace Entities.Components.Reference
{
    /// <summary>
    /// Serializable link to a component of type T, stored by component GUID and resolved lazily
    /// from the world.
    /// </summary>
    [MessagePackObject]
    public class ComponentReference<T> : IComponentReference, IComponentReferenceIDHandler where T : EntityComponent
    {
        public ComponentReference()
        {

        }
        
        internal ComponentReference(T value)
        {
            this.component = value;
        }

        [Key("componentId")]
        private Guid componentIdInternal;
        [IgnoreDataMember]
        public Guid ComponentID
        {
            get
            {
                return componentIdInternal;
            }
        }

        [IgnoreDataMember]
        private T _component;
        [IgnoreDataMember]
        private IWorldOfEntities _world;
        [IgnoreDataMember]
        public T component
        {
            get
            {
                // With no cached component, each read asks the world by id, so a reference made
                // before its world is known still resolves later.
                return (_component != null) ? _component : GetFromIndexer(_world);  //if in an entity we want to update the actual component ref.
            }
            set
            {
                // The world is taken from the new value before the id is stored, so UpdateId can
                // index against it.
                _world = value?.entity?.world;
                SetComponentSilently(value);
                onValueChange?.Invoke(this, _component);
            }
        }
        internal event EventHandler<T> onValueChange;

        [IgnoreDataMember]
        public EntityComponent BaseComponent
        {
            get
            {
                return component as EntityComponent;
            }
            set
            {
                component = value as T;
            }
        }

        [IgnoreDataMember]
        public Type BaseComponentType => typeof(T);

        /// <summary>
        /// Is this reference valid. Is something attached 
        /// </summary>
        [IgnoreMember]
        public bool IsValid => component?.entity?.BelongsInAWorld() ?? false;

        public virtual void Deserialize(IWorldOfEntities world)
        {
            this._world = world;
            if (componentIdInternal != Guid.Empty)
            {
                _component = GetFromIndexer(world);
            }
            else
            {
                _component = null;  //clear out
            }
        }

        private T GetFromIndexer(IWorldOfEntities world)
        {
            // Throws InvalidCastException if the id belongs to a component not of type T.
            return (T)world?.GetComponentByID(componentIdInternal);
        }

        public void SetComponentSilently(T component)
        {
            _component = component;
            UpdateId(component?.guid ?? Guid.Empty);
        }

        public void Internal_UpdateId(Guid oldId, Guid newId)
        {
            // Requires a component with an entity if a component resolves; entity is dereferenced
            // without a null check.
            if (component != null && component.entity.world != _world)
            {
                _world = component.entity.world;
            }
            // Only acts when the changed id is the one held here; other components' id changes are
            // ignored.
            if (oldId == this.componentIdInternal)
            {
                //child has changed after serialization.
                //perform on change logic
                UpdateId(newId);
            }
        }

        public void External_UpdateId(Guid newId)
        {
            //entity key has changed. We manually update it
            if (component != null && component.entity.world != _world)
            {
                _world = component.entity.world;
            }
			UpdateId(newId);
        }

        public override string ToString()
        {
            return "ComponentRef:" + (component?.entity.name ?? "Not-set");
        }


        /// <summary>
        /// Deindex under the old id, then store and reindex under the new one, so the indexer keys
        /// stay matched to componentIdInternal.
        /// </summary>
        private void UpdateId(Guid newId)
        {
            //handle unset case for refernece, ie remove indexing
            if (component?.entity != null && (componentIdInternal != Guid.Empty || newId == Guid.Empty))  //Not already empty (should auto get removed else), or going to empty
            {
                component?.entity?.world?.Indexer.DeIndexEntityComponentReference(componentIdInternal, this);
            }
            this.componentIdInternal = newId;  //no need to check this, as component get ensures auto updates. We just need to make sure this is not unasigned if the id is set.
            // Re-reads the component, which may now resolve through the indexer with the new id.
            component?.entity?.world?.Indexer?.IndexEntityComponentReference(componentIdInternal, this);
        }
    }
}
