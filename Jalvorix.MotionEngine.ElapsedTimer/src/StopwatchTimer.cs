/*
 * Reports time elapsed since the timer was constructed, using a stopwatch started when the field
 * is initialized.
 */
using System.Diagnostics;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.ElapsedTimer;

public class StopwatchTimer : IElapsedTimer
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public TimeStruct ElapsedTime()
    {
        // TimeSpan ticks are 100-nanosecond units.
        return TimeStruct.FromTicks(_stopwatch.Elapsed.Ticks);
    }
}
