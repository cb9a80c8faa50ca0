/*
 * Serializable link to an entity by GUID that also registers itself with the world's indexer.
 * Setting entity moves the index entry from the old entity to the new one and updates the stored
 * id. Deserialize rebuilds the link from the id after loading.
 */
using MessagePack;
using System;
using Entities.Persistence.IWorld;

namespace Entities.Components.Reference
{
    [MessagePackObject]
    public class EntityReference
    {
        /// <summary>
        /// Entity GUID
        /// </summary>
        [Key("entityId")]
        internal Guid entityId { get; set; }

        /// <summary>
        /// Entity this refers to
        /// </summary>
        [IgnoreMember]
        public Entity entity
        {
            get
            {
                return _entity;
            }
            internal set
            {
                //there has been a change
                if (_entity != null && _entity.world != null)
                {
                    //deindex the old one
                    _entity.world.Indexer.DeIndexEntityReference(new EntityReferenceContainer(_entity.guid, this));
                }
                if (value != null && value.world != null)
                {
                    //reindex with new one
                    value.world.Indexer.IndexEntityReference(new EntityReferenceContainer(value.guid, this));
                }
                _entity = value;
                // A null entity stores Guid.Empty, which Deserialize treats as no entity.
                entityId = value == null || value.guid == null ? Guid.Empty : value.guid;
                onEntityChanged?.Invoke(this, _entity);
            }
        }
        [IgnoreMember]
        private Entity _entity;

        public event EventHandler<Entity> onEntityChanged;

        internal void Internal_UpdateId()
        {
            // Assumes _entity is set; copies its guid without touching the indexer.
            entityId = _entity.guid;
        }

        internal void External_UpdateId(Guid id)
        {
            // Only the stored id changes; the resolved entity and its index entry stay as they
            // are.
            entityId = id;
        }

        /// <summary>
        /// Call world indexer and set component to component indexes
        /// </summary>
        /// <param name="world"></param>
        public void Deserialize(IWorldOfEntities world)
        {
            // Needs a non-null world, and onEntityChanged is not raised on this path.
            _entity = (entityId != Guid.Empty) ? world.GetEntityByID(entityId) : null;
            if (_entity != null)
            {
                world.Indexer.IndexEntityReference(new EntityReferenceContainer(_entity.guid, this));
            }
        }

        public bool IsValid()
        {
            return _entity != null;
        }
    }
}
