// Stand-in for Jalvorix.LiveStreamService.LiveStreamService (outside library, not served): on each
// tick of the given ticker, while started, every registered target builds its frame at the clock's
// time and sends it to its endpoint.
using System;
using System.Collections.Generic;
using Jalvorix.MotionEngine.ElapsedTimer;
using Jalvorix.MotionEngine.Ticker;

namespace Jalvorix.LiveStreamService
{
    public class LiveStreamService
    {
        private readonly ITicker _ticker;
        private readonly IElapsedTimer _clock;
        private readonly List<LiveStreamTarget> _targets = new List<LiveStreamTarget>();
        private readonly object _lock = new object();
        private IDisposable _subscription;
        private volatile bool _running;

        public LiveStreamService(ITicker ticker, IElapsedTimer clock)
        {
            _ticker = ticker ?? throw new ArgumentNullException(nameof(ticker));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>The last failure of a frame build or send; one failing target does not stop the others.</summary>
        public Exception LastError { get; private set; }

        /// <summary>Frames sent since the service was built.</summary>
        public long FramesSent { get; private set; }

        public void AddTarget(LiveStreamTarget target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            lock (_lock)
            {
                if (!_targets.Contains(target))
                    _targets.Add(target);
            }
        }

        public void RemoveTarget(LiveStreamTarget target)
        {
            lock (_lock)
            {
                _targets.Remove(target);
            }
        }

        /// <summary>Starts sending on the ticker's ticks; calling it again while running changes nothing.</summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running)
                    return;
                _running = true;
                _subscription = _ticker.Subscribe(OnTick);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
                _subscription?.Dispose();
                _subscription = null;
            }
        }

        private void OnTick()
        {
            if (!_running)
                return;

            LiveStreamTarget[] targets;
            lock (_lock)
            {
                targets = _targets.ToArray();
            }

            var time = _clock.ElapsedTime();
            foreach (var target in targets)
            {
                try
                {
                    var bytes = target.Frame.BuildFrame(time);
                    if (bytes == null || bytes.Length == 0)
                        continue;
                    target.Endpoint.Send(bytes);
                    FramesSent++;
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // The tick runs on a timer thread: a throw there would end the process.
                    LastError = e;
                }
            }
        }
    }
}
