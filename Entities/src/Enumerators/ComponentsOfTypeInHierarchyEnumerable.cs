/*
 * Yields the non-null GetComponentWithInterface<T> result for each entity under one root, root
 * included, in the depth-first pre-order of AllEntitiesInHierarchyEnumerable.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Components;

namespace Entities.Enumerators
{
    public class ComponentsOfTypeInHierarchyEnumerable<T> : IEnumerable<T> where T : class
    {
        protected readonly Entity root;

        public ComponentsOfTypeInHierarchyEnumerable(Entity entity) => root = entity;

        public IEnumerator<T> GetEnumerator()
        {
            IEnumerable<Entity> entities = new AllEntitiesInHierarchyEnumerable(root);
            // Disposing the hierarchy enumerator releases its nested iterators even when the
            // consumer breaks out early, as RootComponentInWorldEnumerator does after its first
            // match.
            using(IEnumerator<Entity> entityEnumerator = entities.GetEnumerator())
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

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
