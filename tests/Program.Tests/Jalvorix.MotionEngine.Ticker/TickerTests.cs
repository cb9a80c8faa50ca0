/*
 * Tests the two tickers, which call the callbacks passed to Subscribe and end a subscription when
 * the IDisposable it returns is disposed. ManualTicker calls its subscribers only when ManualTick
 * runs. FrequencyTicker calls them from a timer once Start is called, so its tests count ticks
 * with Interlocked and read them with Volatile. The tests check that subscribers are skipped after
 * disposal, even when one disposes itself mid-tick, that a FrequencyTicker starts paused and
 * rejects a non-positive period, that Stop halts ticking, and that Dispose makes later calls
 * throw.
 */
using System;
using System.Threading;
using Jalvorix.MotionEngine.Ticker;

namespace Program.Tests.Ticker;

public class ManualTickerTests
{
    [Fact]
    public void ManualTick_CallsSubscribersUntilDisposed()
    {
        var ticker = new ManualTicker();
        int a = 0, b = 0;
        // The handle from the second Subscribe is dropped, so b keeps counting across both ticks
        // while a stops after the first.
        var subA = ticker.Subscribe(() => a++);
        ticker.Subscribe(() => b++);

        ticker.ManualTick();
        subA.Dispose();
        ticker.ManualTick();

        Assert.Equal(1, a);
        Assert.Equal(2, b);
    }

    [Fact]
    public void ManualTick_CallsEverySubscriberWhenOneUnsubscribesItself()
    {
        var ticker = new ManualTicker();
        int b = 0;
        // The variable is declared first so the lambda can capture it; it is assigned before
        // ManualTick runs the lambda.
        IDisposable subA = null;
        subA = ticker.Subscribe(() => subA.Dispose());
        ticker.Subscribe(() => b++);

        ticker.ManualTick();

        // b reaching 1 shows that removing a subscriber during the tick did not make the tick skip
        // the next subscriber.
        Assert.Equal(1, b);
    }
}

public class FrequencyTickerTests
{
    [Theory]
    [InlineData(0L)]
    [InlineData(-1L)]
    [InlineData(-5L)]
    public void NonPositivePeriod_Throws(long period)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new FrequencyTicker(period));
    }

    [Fact]
    public void StartsPaused_TicksAfterStart_StopsOnStop()
    {
        using var ticker = new FrequencyTicker(10);
        var ticks = 0;
        // The ticker calls back on other threads, so the test waits on three signals instead of
        // sleeping; the IsSet check stops Signal from being called once the count is zero, where
        // CountdownEvent.Signal throws.
        using var threeTicks = new CountdownEvent(3);
        ticker.Subscribe(() =>
        {
            Interlocked.Increment(ref ticks);
            if (!threeTicks.IsSet) threeTicks.Signal();
        });

        // Sleeping before Start shows that a new FrequencyTicker does not tick until it is
        // started.
        Thread.Sleep(60);
        Assert.Equal(0, Volatile.Read(ref ticks));

        ticker.Start();
        Assert.True(threeTicks.Wait(TimeSpan.FromSeconds(5)));

        ticker.Stop();
        Thread.Sleep(500); // a tick already queued on the thread pool may still run
        // The count is taken after the settle time and must not change over a further 100 ms.
        var afterStop = Volatile.Read(ref ticks);
        Thread.Sleep(100);
        Assert.Equal(afterStop, Volatile.Read(ref ticks));
    }

    [Fact]
    public void UpdateFrequencyWhilePaused_DoesNotStart()
    {
        using var ticker = new FrequencyTicker(1000);
        var ticks = 0;
        ticker.Subscribe(() => Interlocked.Increment(ref ticks));

        // Changing the frequency of a paused ticker must leave it paused.
        ticker.UpdateFrequency(5);
        Thread.Sleep(60);

        Assert.Equal(0, Volatile.Read(ref ticks));
    }

    [Fact]
    public void Disposed_RejectsUse()
    {
        var ticker = new FrequencyTicker(10);
        ticker.Dispose();

        Assert.Throws<ObjectDisposedException>(() => ticker.Start());
        Assert.Throws<ObjectDisposedException>(() => ticker.Subscribe(() => { }));
        Assert.Throws<ObjectDisposedException>(() => ticker.UpdateFrequency(20));
    }
}
