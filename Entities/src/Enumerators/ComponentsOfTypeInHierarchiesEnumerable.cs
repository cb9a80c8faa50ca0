/*
 * Applies the per-entity GetComponentWithInterface<T> lookup to several hierarchies in turn: each
 * root from the given sequence is walked depth first in pre-order, and every non-null result is
 * yielded.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Components;

namespace Entities.Enumerators
{
    public class ComponentsOfTypeInHierarchiesEnumerable<T> : IEnumerable<T> where T : class
    {
        protected readonly IEnumerable<Entity> roots;

        public ComponentsOfTypeInHierarchiesEnumerable(IEnumerable<Entity> entities) => roots = entities;
        
        public IEnumerator<T> GetEnumerator()
        {
            // Roots are not checked for overlap, so if one root lies inside another root's
            // subtree, its entities and their components are yielded twice; the roots sequence is
            // enumerated afresh on each GetEnumerator call.
            foreach (Entity root in roots)
            {
                IEnumerable<Entity> entities = new AllEntitiesInHierarchyEnumerable(root);
                using (IEnumerator<Entity> entityEnumerator = entities.GetEnumerator())
                {
                    while (entityEnumerator.MoveNext())
                    {
                        Entity entity = entityEnumerator.Current;
                        T component = entity.GetComponentWithInterface<T>();
                        if (component != null)
                            yield return component;
                    }    
                }                        
            }            
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
