using System.Diagnostics;
using System.Threading.Tasks;

namespace Entities.Helper.Clock
{
    /// <summary>
    /// Ticks on the caller's context without blocking it. async void means exceptions from tick
    /// handlers are not returned to the caller.
    /// </summary>
    public class AsyncClock : ClockBase
    {
        private int loopVersion;

        /// <summary>
        /// Starts the clock.
        /// </summary>
        public override async void Start()
        {
            // After a Pause the start moves on by the paused span, so currentTime goes on from
            // the last tick.
            long now = Stopwatch.GetTimestamp();
            startTimeTicks = isPaused ? startTimeTicks + now - lastTimeTicks : now;
            lastTimeTicks = now;
            
            isPaused = false;
            isRunning = true;
            int version = ++loopVersion;

            // The loop ends once isRunning goes false, which Dispose, Pause and Stop all do.
            while (isRunning && version == loopVersion)
            {
                long ticks = Stopwatch.GetTimestamp();

                float deltaTime = (float)(ticks - lastTimeTicks) / Stopwatch.Frequency;

                lastTimeTicks = ticks;

                var currentTime = (float)(ticks - startTimeTicks) / Stopwatch.Frequency;

                RaiseOnTick(currentTime, deltaTime);

                //still calculating the time offset but using the speed multiplier
                await Task.Delay((int)GetScaledDeltaTimeMS());
            }
        }

        /// <summary>
        /// Disposes the clock and ending its processing loop.
        /// </summary>
        public override void Dispose()
        {
            isRunning = false;
        }

        public override void Pause()
        {
            isRunning = false;
            isPaused = true;
        }

        public override void Stop()
        {
            isRunning = false;
            isPaused = false;
        }
    }
}
