/*
 * Ticks on the calling thread. Start blocks in a loop that raises a tick with total and delta
 * seconds, then sleeps for the scaled interval. The loop ends when Pause, Stop or Dispose clears
 * isRunning, or when Start runs again. Every Start resets the time to zero.
 */
using System.Diagnostics;
using System.Threading;

namespace Entities.Helper.Clock
{
    internal class SyncClock : ClockBase
    {
        private int loopVersion;

        /// <summary>
        /// Starts the clock.
        /// </summary>
        public override void Start()
        {
            startTimeTicks = Stopwatch.GetTimestamp();
            lastTimeTicks = startTimeTicks;
            isRunning = true;
            // Raising loopVersion makes an older loop exit. If a tick handler calls Start again,
            // the nested loop runs, and when it ends the outer loop sees the version mismatch and
            // stops.
            int version = ++loopVersion;

            while (isRunning && version == loopVersion)
            {
                long ticks = Stopwatch.GetTimestamp();

                var deltaTime = (float)(ticks - lastTimeTicks) / Stopwatch.Frequency;

                lastTimeTicks = ticks;

                var currentTime = (float)(ticks - startTimeTicks) / Stopwatch.Frequency;

                RaiseOnTick(currentTime, deltaTime);

                // With 60 ticks per second at speed 2, the sleep is 1000/60/2, about 8.33 ms,
                // truncated to 8. A zero tick rate or zero speed makes the sleep 0, so the loop
                // runs without pause.
                Thread.Sleep((int)GetScaledDeltaTimeMS());
            }
        }

        public override void Pause()
        {
            isRunning = false;
        }

        public override void Dispose()
        {
            isRunning = false;
        }

        public override void Stop()
        {
            isRunning = false;
        }
    }
}
