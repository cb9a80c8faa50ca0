/*
 * Yields, in layer order, the actions of a take's layers that are live actions.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Layers;

namespace Entities.Enumerators
{
    public class LiveActionInTakeEnumerator : IEnumerable<BaseLiveAction>
    {
        protected readonly AnimationClip take;

        public LiveActionInTakeEnumerator(AnimationClip take) => this.take = take;

        public IEnumerator<BaseLiveAction> GetEnumerator()
        {
            // The layer list is fetched once when enumeration starts; any layer whose action is
            // not a BaseLiveAction, including a null action, fails the type pattern and is
            // skipped.
            List<BaseLayer> layers = take.GetLayers();
            
            foreach (BaseLayer layer in layers)
            {
                if (layer.action is BaseLiveAction ba)
                    yield return ba;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
