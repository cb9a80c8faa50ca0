/*
 * Lazily walks one entity hierarchy depth first in pre-order: first the root, then the whole
 * subtree of each child in child index order.
 */
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
    public class AllEntitiesInHierarchyEnumerable : IEnumerable<Entity>
    {
        protected readonly Entity root;

        public AllEntitiesInHierarchyEnumerable(Entity entity) => root = entity;

        public IEnumerator<Entity> GetEnumerator()
        {
            foreach (Entity entity in ChildEnum(root))
                yield return entity;
        }

        /// <summary>
        /// Each level nests one more iterator, so the cost grows with depth. For A with children B
        /// (which has child C) and D, the order is A, B, C, D.
        /// </summary>
        private IEnumerable<Entity> ChildEnum(Entity entity)
        {
            yield return entity;
            for (int i = 0; i < entity.childCount; i++)
            {
                foreach (Entity descendant in ChildEnum(entity.GetChild(i)))
                    yield return descendant;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
