/*
 * Lazily yields every entity in a world. It takes the top-level entities in the world's Entities
 * order, and for each one yields the entity followed by its descendants, depth first in pre-order.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
    public class AllEntitiesInWorldEnumerable : IEnumerable<Entity>
    {
        protected readonly IWorldOfEntities root;

        public AllEntitiesInWorldEnumerable(IWorldOfEntities world) => root = world;

        public IEnumerator<Entity> GetEnumerator()
        {
            foreach (Entity rootEntity in root.Entities)
            {
                foreach (Entity entity in ChildEnum(rootEntity))
                    yield return entity;
            }
        }

        /// <summary>
        /// This is the same recursive pre-order walk as in AllEntitiesInHierarchyEnumerable;
        /// children are read by index through childCount and GetChild, so the tree must not change
        /// while it is being enumerated.
        /// </summary>
        private IEnumerable<Entity> ChildEnum(Entity trans)
        {
            yield return trans;
            for (int i = 0; i < trans.childCount; i++)
            {
                foreach (Entity childTransform in ChildEnum(trans.GetChild(i)))
                    yield return childTransform;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
