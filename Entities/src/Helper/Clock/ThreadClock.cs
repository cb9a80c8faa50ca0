/*
 * Raises ticks from a single background thread. Start sets the running flag and creates and starts
 * a thread only if none exists. Run resets the start time and loops until the flag is cleared or
 * the thread field no longer points at it. Pause, Stop and Dispose all clear both the flag and the
 * field, so the next Start creates a new thread whose time begins at zero.
 */
using System.Diagnostics;
using System.Threading;

namespace Entities.Helper.Clock
{
    public class ThreadClock : ClockBase
    {
        private Thread thread;

        /// <summary>
        /// Starts the clock.
        /// </summary>
        public override void Start()
        {
            isRunning = true;

            // If a thread already exists, Start only sets the flag again and does not reset the
            // time.
            if(thread == null)
            {
                thread = new Thread(Run) { IsBackground = true };
                thread.Start();
            }
        }

        private void Run()
        {
            startTimeTicks = Stopwatch.GetTimestamp();
            lastTimeTicks = startTimeTicks;

            // The volatile read makes sure the loop sees the field cleared by Dispose. Comparing
            // the field with the current thread makes an old thread stop even after Start has
            // created a new one.
            while (isRunning && Volatile.Read(ref thread) == Thread.CurrentThread)
            {
                long ticks = Stopwatch.GetTimestamp();

                var deltaTime = (float)(ticks - lastTimeTicks) / Stopwatch.Frequency;

                lastTimeTicks = ticks;

                var currentTime = (float)(ticks - startTimeTicks) / Stopwatch.Frequency;

                RaiseOnTick(currentTime, deltaTime);

                Thread.Sleep((int)GetScaledDeltaTimeMS());
            }
        }

        /// <summary>
        /// Disposes the clock and ending its processing loop.
        /// </summary>
        public override void Dispose()
        {
            isRunning = false;
            thread = null;
        }

        public override void Pause()
        {
            Dispose();
        }

        public override void Stop()
        {
            Dispose();
        }
    }
}
