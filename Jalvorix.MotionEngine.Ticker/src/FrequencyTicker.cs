/*
 * runs every subscribed callback periodically from a thread-pool timer, which is created paused;
 * Start arms it with due time 0 so a tick fires at once, and Stop disarms it with -1. Tick, Start,
 * Stop, UpdateFrequency, Subscribe and Dispose all take _lock, so callbacks never run alongside
 * the others, and late ticks queue rather than overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Jalvorix.MotionEngine.Ticker
{
    public class FrequencyTicker : ITicker, IDisposable
    {
        readonly List<DisposableCallback> _userCallbacks = new();

        long _periodMilliseconds;
        readonly Timer _timer;

        readonly object _lock = new();
        bool _isPaused = true;
        bool _disposed = false;

        public FrequencyTicker(long frequency)
        {
            ArgumentOutOfRangeException.ThrowIfEqual(frequency, -1, nameof(frequency));
            // frequency is the timer period in milliseconds, so it must be at least 1.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency, nameof(frequency));

            _timer = new Timer(
                Tick,
                null,
                -1L,// start paused
                frequency
            );

            _periodMilliseconds = frequency;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // set under _lock so a tick already queued on the pool returns instead of running
                // callbacks after disposal.
                _disposed = true;
                _timer.Change(-1L, _periodMilliseconds);
                _timer.Dispose();
                lock (_userCallbacks)
                {
                    _userCallbacks.Clear();
                }
            }
        }

        private void Tick(object? state)
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                // a copy: a callback may be unsubscribed (from its own tick or another thread) meanwhile
                DisposableCallback[] callbacks;
                lock (_userCallbacks)
                {
                    callbacks = _userCallbacks.ToArray();
                }

                // callbacks run in subscription order while _lock is held; one that throws ends
                // this tick for the rest.
                foreach (var cb in callbacks)
                {
                    cb.Invoke();
                }
            }
        }

        public void UpdateFrequency(long frequency)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _periodMilliseconds = frequency;
                // while running, Start applies the new period and restarts with due time 0, firing
                // a tick at once; while paused the value waits for the next Start.
                if (!_isPaused)
                {
                    Start();
                }
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _timer.Change(0L, _periodMilliseconds);
                _isPaused = false;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _timer.Change(-1L, _periodMilliseconds);
                _isPaused = true;
            }
        }

        public IDisposable Subscribe(TickCallback callback)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                // the wrapper adds itself to the list, under _lock so it cannot race Dispose
                // clearing it; one added from inside a callback first runs on the next tick.
                return new DisposableCallback(
                    _userCallbacks,
                    callback
                );
            }
        }
    }
}
