/*
 * Tests the time value types: TimeStruct, which holds time as a count of ticks and converts to
 * seconds, frames and time-code strings; TimeFrameRate, which snaps a rate to a named mode within
 * a tolerance; TimeRange; and FrameTimeEnumerable, which steps from a start time to an end time.
 * The assertions give worked numbers for each conversion, and several theories pass a null rate to
 * show the default of 100 frames per second.
 */
using System;
using System.Linq;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.MotionTime;

public class TimeStructTests
{
    [Fact]
    public void Seconds_ConvertToTicksAndBack()
    {
        var t = TimeStruct.FromSeconds(1.5);

        // 1.5 s becomes 15,000,000 ticks, so one second is 10,000,000 ticks; ToString shows
        // seconds to two decimal places.
        Assert.Equal(15_000_000L, t.Ticks);
        Assert.Equal(1.5, t.GetSeconds<double>());
        Assert.Equal(1.5f, t.GetSeconds<float>());
        Assert.Equal("1.50", t.ToString());
    }

    [Theory]
    [InlineData(1.5, 30.0, 45f)]
    [InlineData(1.5, null, 150f)] // no rate: 100 frames per second
    [InlineData(2.0, 23.98, 47.96f)]
    public void GetFramePrecise_MultipliesSecondsByRate(double seconds, double? rate, float expected)
    {
        // A null rate passes a null frame rate instead of a TimeFrameRate; for example 2.0 s at
        // 23.98 gives 47.96 frames.
        var frameRate = rate is null ? null : new TimeFrameRate(rate.Value);

        Assert.Equal(expected, TimeStruct.FromSeconds(seconds).GetFramePrecise<float>(frameRate), 3);
    }

    [Theory]
    [InlineData(3725.5, 25.0, "01:02:05:12")]
    [InlineData(1.25, null, "00:00:01:25")]
    [InlineData(90000.0, 30.0, "25:00:00:00")] // hours are not folded into days
    public void ToTimeCodeString_SplitsHoursMinutesSecondsFrames(double seconds, double? rate, string expected)
    {
        // 3725.5 s at 25 fps gives 1 h, 2 min and 5 s, and the 0.5 s left over gives 12.5 frames,
        // shown as 12; 1.25 s with no rate gives 0.25 × 100 = 25 frames.
        var frameRate = rate is null ? null : new TimeFrameRate(rate.Value);

        Assert.Equal(expected, TimeStruct.FromSeconds(seconds).ToTimeCodeString(frameRate));
    }

    [Fact]
    public void Arithmetic_AddsSubtractsAndScalesTicks()
    {
        var one = TimeStruct.FromSeconds(1.0);

        // Adding or subtracting a double or float counts in seconds, while multiplying scales the
        // ticks; a TimeOffset's TimeTransform adds its StartTime, so 1 + 1.5 gives 2.5.
        Assert.Equal(TimeStruct.FromSeconds(1.5), one + 0.5);
        Assert.Equal(TimeStruct.FromSeconds(0.75), one - 0.25f);
        Assert.Equal(TimeStruct.FromSeconds(3.0), one * 3L);
        Assert.Equal(TimeStruct.FromSeconds(0.5), (one + one) * 0.25);
        Assert.True(one < one + TimeStruct.OneMillisecond);
        Assert.Equal(TimeStruct.FromSeconds(2.5), new TimeOffset { StartTime = one }.TimeTransform(TimeStruct.FromSeconds(1.5)));
    }
}

public class TimeFrameRateTests
{
    [Theory]
    [InlineData(24.0, TimeFrameRateMode.Cinema24, 24.0, "Cinema24")]
    [InlineData(23.98, TimeFrameRateMode.Frames2398, 23.98, "23.98 Frames Per Second")] // not taken for 24
    [InlineData(29.97, TimeFrameRateMode.Frames2997, 29.97, "29.97 Frames Per Second")]
    [InlineData(25.01, TimeFrameRateMode.Pal25, 25.0, "PAL25")]
    [InlineData(47.952, TimeFrameRateMode.Custom, 47.952, "47.95 Frames Per Second")]
    public void RateFindsItsModeWithinTolerance(double rate, TimeFrameRateMode mode, double expectedRate, string label)
    {
        // 25.01 lies within the tolerance of PAL25 and snaps to 25.0, while 47.952 matches no
        // mode, stays Custom, keeps its value and prints to two decimals.
        var frameRate = new TimeFrameRate(rate);

        Assert.Equal(mode, frameRate.Mode);
        Assert.Equal(expectedRate, frameRate.Rate);
        Assert.Equal(label, frameRate.ToString());
    }

    [Fact]
    public void ModeGivesItsTableRate_CustomNeedsAPositiveRate()
    {
        Assert.Equal(59.94, new TimeFrameRate(TimeFrameRateMode.Frames5994).Rate);
        // A mode with a table rate ignores the rate argument, so Frames200 given 12 still gives
        // 200; Custom needs a positive rate, and a missing or zero rate throws.
        Assert.Equal(200.0, new TimeFrameRate(TimeFrameRateMode.Frames200, 12).Rate);
        Assert.Throws<ArgumentException>(() => new TimeFrameRate(TimeFrameRateMode.Custom));
        Assert.Throws<ArgumentException>(() => new TimeFrameRate(TimeFrameRateMode.Custom, 0));
    }

    [Fact]
    public void EqualityAndOrder_UseRateOnly()
    {
        var custom30 = new TimeFrameRate(TimeFrameRateMode.Custom, 30);
        var frames30 = new TimeFrameRate(TimeFrameRateMode.Frames30);

        // Custom 30 and Frames30 compare equal and hash alike because only the rate counts; a null
        // rate sorts below any rate but is never equal to one.
        Assert.True(custom30 == frames30);
        Assert.Equal(custom30.GetHashCode(), frames30.GetHashCode());
        Assert.True(new TimeFrameRate(24) < frames30);
        Assert.True(null < frames30);
        Assert.False(frames30 == null);
    }
}

public class TimeRangeTests
{
    [Theory]
    [InlineData(1.0, true, true)]
    [InlineData(1.0, false, false)]
    [InlineData(0.5, true, true)]
    [InlineData(0.25, false, true)]
    [InlineData(0.2, true, false)]
    [InlineData(1.1, true, false)]
    public void Includes_StartAlwaysEndOnlyWhenInclusive(double seconds, bool endInclusive, bool expected)
    {
        // With the range 0.25–1.0, 0.25 is inside either way, 1.0 is inside only when endInclusive
        // is true, and 0.2 and 1.1 are outside.
        var range = new TimeRange(0.25, 1.0);

        Assert.Equal(expected, range.Includes(TimeStruct.FromSeconds(seconds), endInclusive));
    }

    [Fact]
    public void Duration_IsEndMinusStart()
    {
        Assert.Equal(TimeStruct.FromSeconds(0.75), new TimeRange(0.25, 1.0).Duration);
        // A range whose end comes before its start is not rejected; its duration is negative.
        Assert.Equal(TimeStruct.FromSeconds(-0.75), new TimeRange(1.0, 0.25).Duration);
        Assert.Equal(TimeStruct.Zero, TimeRange.Zero.Duration);
    }
}

public class FrameTimeEnumerableTests
{
    private static double[] Seconds(FrameTimeEnumerable frames) => frames.Select(t => t.GetSeconds<double>()).ToArray();

    [Fact]
    public void UnevenStep_EndsExactlyOnEndTime()
    {
        // A step of 0.3 gives 0, 0.3 and 0.6, and the last item is the end time 1.0 rather than
        // 0.9 or 1.2.
        var frames = FrameTimeEnumerable.AllFrameTimes(TimeStruct.Zero, TimeStruct.FromSeconds(1.0), TimeStruct.FromSeconds(0.3));

        Assert.Equal(new[] { 0.0, 0.3, 0.6, 1.0 }, Seconds(frames));
    }

    [Fact]
    public void Fps_GivesOneItemPerFrameAndTheEnd()
    {
        // 4 fps over 1–2 s is a step of 0.25, so the frames give five items, counting both ends.
        var frames = FrameTimeEnumerable.AllFrameTimesWithFPS(TimeStruct.FromSeconds(1.0), TimeStruct.FromSeconds(2.0), 4);

        Assert.Equal(new[] { 1.0, 1.25, 1.5, 1.75, 2.0 }, Seconds(frames));
    }

    [Fact]
    public void ZeroLengthRange_YieldsStartAndEnd()
    {
        var t = TimeStruct.FromSeconds(2.0);

        Assert.Equal(new[] { 2.0, 2.0 }, Seconds(FrameTimeEnumerable.AllFrameTimes(t, t, TimeStruct.OneMillisecond)));
    }

    [Fact]
    public void BadArguments_Throw()
    {
        var one = TimeStruct.FromSeconds(1.0);

        // A zero step or zero fps throws ArgumentOutOfRangeException; an end time before the start
        // throws ArgumentException itself, since xUnit's Assert.Throws does not accept a derived
        // type.
        Assert.Throws<ArgumentOutOfRangeException>(() => FrameTimeEnumerable.AllFrameTimes(TimeStruct.Zero, one, TimeStruct.Zero));
        Assert.Throws<ArgumentOutOfRangeException>(() => FrameTimeEnumerable.AllFrameTimesWithFPS(TimeStruct.Zero, one, 0));
        Assert.Throws<ArgumentException>(() => FrameTimeEnumerable.AllFrameTimes(one, TimeStruct.Zero, TimeStruct.OneMillisecond));
    }
}
