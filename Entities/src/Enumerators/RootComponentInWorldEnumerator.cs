/*
 * For each top-level entity of the world, yields the first component found in its hierarchy
 * through ComponentsOfTypeInHierarchyEnumerable<T>, so there is at most one component per root and
 * none for a root with no match.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Components;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
    public class RootComponentInWorldEnumerator<T> : IEnumerable<T> where T : EntityComponent
    {
        protected readonly IWorldOfEntities world;

        public RootComponentInWorldEnumerator(IWorldOfEntities world) => this.world = world;

        public IEnumerator<T> GetEnumerator()
        {
            foreach (Entity root in world.Entities)
            {
                // That enumerable matches with GetComponentWithInterface<T>, not GetComponent<T>,
                // and checks the root before its descendants in pre-order.
                IEnumerable<T> components = new ComponentsOfTypeInHierarchyEnumerable<T>(root);
                using(IEnumerator<T> componentEnumerator = components.GetEnumerator())
                {
                    while (componentEnumerator.MoveNext())
                    {
                        T component = componentEnumerator.Current;
                        yield return component;
                        // Breaking after the first item ends the search for this root, and the
                        // using block disposes the inner walk; for a root R whose children A and B
                        // both match, only A's component is yielded.
                        break;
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
