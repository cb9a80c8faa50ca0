/*
 * Pairs an entity's Guid with an EntityReference; both are set once in the constructor and are
 * read-only to outside code.
 */
using System;
using Entities.Components.Reference;

namespace Entities
{
    public class EntityReferenceContainer
    {
        public Guid entityGuid { get; private set; }
        public EntityReference reference { get; private set; }

        public EntityReferenceContainer(Guid guid, EntityReference reference)
        {
            entityGuid = guid;
            this.reference = reference;
        }
    }
}
