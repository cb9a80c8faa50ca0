/*
 * Collects components of type T from every entity in a world, visiting entities in
 * AllEntitiesInWorldEnumerable order and keeping only non-null results, at most one per entity.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Components;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
    public class ComponentsOfTypeInWorldEnumerable<T> : IEnumerable<T> where T : EntityComponent
    {
        protected readonly IWorldOfEntities world;

        public ComponentsOfTypeInWorldEnumerable(IWorldOfEntities world) => this.world = world;

        public IEnumerator<T> GetEnumerator()
        {
            IEnumerable<Entity> entities = new AllEntitiesInWorldEnumerable(world);
            using (IEnumerator<Entity> entityEnumerator = entities.GetEnumerator())
            {
                while (entityEnumerator.MoveNext())
                {
                    Entity entity = entityEnumerator.Current;
                    // Unlike the interface-based enumerators, this looks up by component type
                    // through GetComponent<T>, which is why T is constrained to EntityComponent.
                    T component = entity.GetComponent<T>();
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
