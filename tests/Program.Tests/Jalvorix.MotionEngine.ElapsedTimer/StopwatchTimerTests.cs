/*
 * Checks that elapsed time after a 200 ms sleep reads between 0.19 and 2 seconds, allowing for
 * scheduling delays.
 */
using System.Threading;
using Jalvorix.MotionEngine.ElapsedTimer;

namespace Program.Tests.ElapsedTimer;

public class StopwatchTimerTests
{
    [Fact]
    public void ElapsedTime_FollowsWallClockSeconds()
    {
        var timer = new StopwatchTimer();
        Thread.Sleep(200);

        var seconds = timer.ElapsedTime().GetSeconds<double>();

        Assert.InRange(seconds, 0.19, 2.0);
    }
}
