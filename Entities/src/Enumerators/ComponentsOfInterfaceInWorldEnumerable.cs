/*
 * For each entity in a world, taken in AllEntitiesInWorldEnumerable order, yields the result of
 * GetComponentWithInterface<T> and skips nulls; the class constraint on T is what allows the null
 * comparison.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
    public class ComponentsOfInterfaceInWorldEnumerable<T> : IEnumerable<T> where T : class
    {
        protected readonly IWorldOfEntities root;

        public ComponentsOfInterfaceInWorldEnumerable(IWorldOfEntities world) => root = world;

        public IEnumerator<T> GetEnumerator()
        {
            IEnumerable<Entity> entities = new AllEntitiesInWorldEnumerable(root);
            using (IEnumerator<Entity> entityEnumerator = entities.GetEnumerator())
            {
                while (entityEnumerator.MoveNext())
                {
                    Entity entity = entityEnumerator.Current;
                    // Only one match is taken per entity, since this call returns a single value.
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
