/*
 * Builds, at construction time, the chain of entities that runs from a child up through its
 * ancestors to a given parent, with both ends included, and replays that snapshot on every
 * enumeration; changes made to the hierarchy afterwards are not reflected.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
    public class EntityFromChildToParentEnumerable : IEnumerable<Entity>
    {
        protected readonly Entity parent;
        protected readonly Entity child;
        private List<Entity> entities = new List<Entity>();

        public EntityFromChildToParentEnumerable(Entity parent, Entity child)
        {
            if (child == null)
                throw new Exception("Child cannot be null in enumerator");
            this.parent = parent;
            this.child = child;

            // When both ends are the same entity, the list holds just that one entity.
            if (parent == child)
            {
                entities.Insert(0, child);
                return;
            }
            Entity currentEntity = child;
            do
            {
                entities.Add(currentEntity);                    
                currentEntity = currentEntity.parent;
                // When a parent is given, running out of ancestors means it is not above the
                // child, so this throws. With a null parent the walk stops at the top-level
                // ancestor instead, so for A>B>C with a null parent the result is C, B, A.
                if (parent != null && currentEntity == null)
                    throw new Exception("specified parent and child are not related in the hierarchy");
                // For A>B>C with parent A and child C, C is added first, then B, then A when it is
                // reached here, giving C, B, A.
                if (currentEntity == parent && currentEntity != null)
                    entities.Add(currentEntity);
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
