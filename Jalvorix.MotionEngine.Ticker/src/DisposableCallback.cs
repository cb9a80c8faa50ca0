/*
 * each instance adds itself to a shared list when constructed and removes itself when disposed,
 * locking that list both times so the ticker can copy it under the same lock; Invoke forwards to
 * the wrapped callback.
 */
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.Ticker
{
    //wraps a callback such that it can be unregistered from the ticker using IDisposable
    internal class DisposableCallback : System.IDisposable
    {
        List<DisposableCallback> _userCallbacks;
        private readonly TickCallback _callback;

        public DisposableCallback(List<DisposableCallback> userCallbacks, TickCallback callback)
        {
            _userCallbacks = userCallbacks;
            _callback = callback;
            lock (_userCallbacks)
            {
                _userCallbacks.Add(this);
            }
        }

        public void Dispose()
        {
            lock (_userCallbacks)
            {
                // disposing twice is harmless: Remove matches by reference and finds nothing the
                // second time.
                _userCallbacks.Remove(this);
            }
        }

        public void Invoke()
        {
            _callback.Invoke();
        }
    }
}
