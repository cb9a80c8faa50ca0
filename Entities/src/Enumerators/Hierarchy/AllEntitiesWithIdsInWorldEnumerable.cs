/*
 * Turns a list of entity ids into entities by looking each one up in the world as enumeration
 * proceeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Persistence;

namespace Entities.Enumerators.Hierarchy
{
    public class AllEntitiesWithIdsInWorldEnumerable : IEnumerable<Entity>
    {
        private IReadOnlyList<Guid> entityIds;
        private World world;

        public AllEntitiesWithIdsInWorldEnumerable(World world, IReadOnlyList<Guid> entityIds)
        {
            this.world = world;
            this.entityIds = entityIds;
        }
        
        public IEnumerator<Entity> GetEnumerator()
        {
            // Yields one result per id in list order, exactly as GetEntityByID returns it and with
            // no filtering, so repeated ids give repeated entries.
            foreach (Guid id in entityIds)
                yield return world.GetEntityByID(id);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
