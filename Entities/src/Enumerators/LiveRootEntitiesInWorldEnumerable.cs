/*
 * Yields only those top-level entities of a world that carry a LiveInputComponent themselves, in
 * RootEntities order.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Components.LiveInput;
using Entities.Persistence;

namespace Entities.Enumerators
{
    public class LiveRootEntitiesInWorldEnumerable : IEnumerable<Entity>
    {
        private readonly World world;

        public LiveRootEntitiesInWorldEnumerable(World world) => this.world = world;

        public IEnumerator<Entity> GetEnumerator()
        {
            IEnumerable<Entity> rootEntities = world.RootEntities;
            foreach (Entity entity in rootEntities)
            {
                // Only the root entity's own components are checked, so a LiveInputComponent on a
                // descendant does not make its root qualify.
                LiveInputComponent liveInputComponent = entity.GetComponent<LiveInputComponent>();
                if (liveInputComponent != null)
                    yield return entity;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
