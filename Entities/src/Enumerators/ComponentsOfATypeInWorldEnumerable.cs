/*
 * Finds components whose type is known only at run time across a whole world. It visits every
 * entity in AllEntitiesInWorldEnumerable order and yields whatever GetComponent returns for the
 * stored Type, skipping entities where that result is null. Because the call returns a single
 * value, each entity contributes at most one component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Components;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
    public class ComponentsOfATypeInWorldEnumerable : IEnumerable<EntityComponent>
    {
        protected readonly IWorldOfEntities _root;
        private readonly Type _componentType;

        public ComponentsOfATypeInWorldEnumerable(IWorldOfEntities world, Type componenType)
        {
            _root = world;
            _componentType = componenType;
        }

        public IEnumerator<EntityComponent> GetEnumerator()
        {
            IEnumerable<Entity> entities = new AllEntitiesInWorldEnumerable(_root);
            // The using block disposes the world walk even when the caller stops enumerating
            // early.
            using (IEnumerator<Entity> entityEnumerator = entities.GetEnumerator())
            {
                while (entityEnumerator.MoveNext())
                {
                    Entity entity = entityEnumerator.Current;
                    EntityComponent component = entity.GetComponent(_componentType);
                    if (component!= null)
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
