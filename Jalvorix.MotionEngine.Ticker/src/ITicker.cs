using System;

namespace Jalvorix.MotionEngine.Ticker
{
    public interface ITicker
    {
        /// <summary>
        /// registers a callback to be called on each tick.
        /// 
        /// unregister by disposing the returned object.
        /// </summary>
        IDisposable Subscribe(TickCallback callback);
    }

    /// <summary>
    /// ticks carry no time or count; callbacks must track elapsed time themselves.
    /// </summary>
    public delegate void TickCallback();
}
