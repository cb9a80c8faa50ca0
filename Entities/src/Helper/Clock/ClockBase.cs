using System;
using EntityTypes;

namespace Entities.Helper.Clock
{
    /// <summary>
    /// Shared timing for the clocks. Subclasses raise ticks paced by ticksPerSecond and scaled by
    /// the playback speed.
    /// </summary>
    public abstract class ClockBase : IClock, IDisposable
    {
        public float playbackSpeedMultiplier { set; get; } = 1f;

        public bool isRunning { get; protected set; }

        public bool isPaused { get; protected set; }

        protected float ticksPerSecond { get; set; }
        protected long startTimeTicks { get; set; }
        protected long lastTimeTicks { get; set; }
        /// <summary>
        /// Gets the time difference (or delta) between two measures.
        /// </summary>
        /// <returns>Returns the delta time in milliseconds.</returns>
        protected float GetDeltaTimeMS()
        {
            if (ticksPerSecond == 0)
            {
                return 0;
            }

            // At 50 ticks per second the interval is 20 ms. A rate of 0 gives 0, which means no
            // wait.
            return 1000.0f / ticksPerSecond;
        }

        /// <summary>
        /// Gets the time difference (or delta) between two measures, multiplied by the playback speed multiplier.
        /// </summary>
        protected float GetScaledDeltaTimeMS()
        {
            if (playbackSpeedMultiplier == 0)
            {
                return 0;
            }
            // Speed 2 halves the wait, so 20 ms becomes 10 ms.
            return GetDeltaTimeMS() / playbackSpeedMultiplier;
        }

        /// <summary>
        /// Gets the clock initialized with a specific ticks rate per second.
        /// </summary>
        public void Initialize(float ticksPerSecond)
        {
            this.ticksPerSecond = ticksPerSecond;
            // Only the rate is stored and any running loop is stopped. The caller has to call
            // Start again.
            Stop();
        }

        public abstract void Start();

        public abstract void Pause();

        public abstract void Stop();

        public abstract void Dispose();

        public event Action<ClockInfo> onClockTick;

        /// <summary>
        /// Raises the OnTick event.
        /// </summary>
        /// <param name="currentTimeSec">The current time.</param>
        /// <param name="deltaTimeSec">the delta time from previous tick.</param>
        protected void RaiseOnTick(float currentTimeSec, float deltaTimeSec)
        {
            // ClockInfo is built on every tick, even when there are no subscribers.
            onClockTick?.Invoke(new ClockInfo(currentTimeSec, deltaTimeSec));
        }
    }

    public struct ClockInfo
    {
        public readonly float currentTime;
        public readonly float deltaTime;

        public ClockInfo(float inCurrentTime, float inDeltaTime)
        {
            currentTime = inCurrentTime;
            deltaTime = inDeltaTime;
        }
    }
}
