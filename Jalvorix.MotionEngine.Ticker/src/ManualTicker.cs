/*
 * ticks only when ManualTick is called, sending each tick to every callback subscribed at that
 * moment; disposing a subscription removes it.
 */
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.Ticker
{
    public class ManualTicker : ITicker
    {
        readonly List<DisposableCallback> _userCallbacks = new();

        public ManualTicker()
        {

        }

        public void ManualTick()
        {
            // a copy, so callbacks may unsubscribe during the tick.
            foreach (var callback in _userCallbacks.ToArray())
            {
                callback.Invoke();
            }
        }

        public System.IDisposable Subscribe(TickCallback callback)
        {
            return new DisposableCallback(
                _userCallbacks,
                callback
            );
        }
    }
}
