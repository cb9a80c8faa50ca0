/*
 * Builds, at construction time, the path from a parent down to a child by walking up through the
 * child's ancestors and inserting each one at the front, then replays that snapshot on every
 * enumeration; the parent itself is included only when includeParent is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
    public class EntityFromParentToChildEnumerable : IEnumerable<Entity>
    {
        protected readonly Entity parent;
        protected readonly Entity child;
        private List<Entity> entities = new List<Entity>();

        public EntityFromParentToChildEnumerable(Entity parent, Entity child, bool includeParent = false)
        {
            if (child == null)
                throw new Exception("Child cannot be null in enumerator");
            this.parent = parent;
            this.child = child;

            // When both ends are the same entity, the list stays empty unless includeParent asks
            // for that entity.
            if (parent == child)
            {
                if (includeParent)
                    entities.Insert(0, child);
                return;
            }
            Entity currentEntity = child;
            do
            {
                // Inserting at index 0 turns the upward walk into top-down order: for A>B>C with
                // parent A and child C, the result is B, C, or A, B, C with includeParent.
                entities.Insert(0, currentEntity);                    
                currentEntity = currentEntity.parent;
                // A non-null parent that is never reached makes this throw; a null parent walks up
                // to the top-level ancestor, and in that case includeParent has no effect.
                if (parent != null && currentEntity == null)
                    throw new Exception("specified parent and child are not related in the hierarchy");
                if (currentEntity == parent && currentEntity != null && includeParent)
                    entities.Insert(0, currentEntity);
            } while (currentEntity != parent && currentEntity != null);
        }

        public IEnumerator<Entity> GetEnumerator()
        {
            foreach (Entity entity in entities)
                yield return entity;
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
