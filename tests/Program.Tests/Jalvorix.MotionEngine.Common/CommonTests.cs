/*
 * Tests the shared helpers: an aggregated progress that splits one global progress among weighted
 * children, a scaled progress that maps 0–1 into a sub-range, a throttled progress that forwards
 * only after a minimum step, and extension methods for enums, streams, lists and embedded
 * resources. Each progress case reports into a RecordingProgress, so the assertions can index and
 * compare every forwarded status in order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Jalvorix.MotionEngine.Common;
using Jalvorix.MotionEngine.Common.Progress;

namespace Program.Tests.Common;

/// <summary>Collects what a progress chain forwards, synchronously (Progress&lt;T&gt; would post).</summary>
internal sealed class RecordingProgress : IProgress<ProgressStatus>
{
    /// <summary>
    /// Filled in the order Report is called; the assertions read it by index, so forwarded reports
    /// must arrive synchronously.
    /// </summary>
    public List<ProgressStatus> Reports { get; } = new();
    public void Report(ProgressStatus value) => Reports.Add(value);
}

public class AggregatedProgressTests
{
    /// <summary>
    /// Weights 1 and 3 give a total of 4: Load at 1 contributes 1·1/4 = 0.25, and Bake at 0.5 adds
    /// 0.5·3/4 = 0.375, for 0.625. A child's first report is preceded by a 'Started' entry, and
    /// reaching 1 adds a 'Completed' entry after it.
    /// </summary>
    [Fact]
    public void ChildrenReportTheirWeightedShare_WithStartedAndCompletedLabels()
    {
        var global = new RecordingProgress();
        var aggregated = AggregatedProgress.Create(global);
        var load = aggregated.NewChild("Load", 1f);
        var bake = aggregated.NewChild("Bake", 3f);

        load.Report(new ProgressStatus(1f));
        bake.Report(new ProgressStatus(0.5f, "half"));

        Assert.Equal(new[] { "Load | Started", "Load", "Load | Completed", "Bake | Started", "Bake | half" },
            global.Reports.Select(r => r.Label));
        Assert.Equal(0.25f, global.Reports[2].Percent, 5);
        Assert.Equal(0.625f, global.Reports.Last().Percent, 5);
    }

    [Fact]
    public void NoGlobalProgress_GivesNullChildren_LateChildThrows()
    {
        // Without a global progress there is nothing to forward to, so children come back null;
        // once any child has reported, adding another child throws.
        Assert.Null(AggregatedProgress.Create(null).NewChild("x"));

        var aggregated = AggregatedProgress.Create(new RecordingProgress());
        aggregated.NewChild("first").Report(new ProgressStatus(0.1f));
        Assert.Throws<InvalidOperationException>(() => aggregated.NewChild("late"));
    }
}

public class ScaledProgressTests
{
    [Theory]
    [InlineData(0.5f, 0.4f)]
    [InlineData(0f, 0.2f)]
    [InlineData(2f, 0.6f)]   // clamped to the sub-range
    [InlineData(-1f, 0.2f)]
    public void MapsIntoSubRange(float reported, float expected)
    {
        var global = new RecordingProgress();

        // With bounds 0.2 and 0.6, a report p maps to 0.2 + p·0.4 clamped to the range: 0.5 gives
        // 0.4, 2 gives 0.6 and -1 gives 0.2, and the label passes through.
        global.Scale(0.2f, 0.6f).Report(new ProgressStatus(reported, "label"));

        Assert.Equal(expected, global.Reports.Single().Percent, 5);
        Assert.Equal("label", global.Reports.Single().Label);
    }

    [Theory]
    [InlineData(-0.1f, 0.5f)]
    [InlineData(0.2f, 1.1f)]
    [InlineData(0.5f, 0.5f)]
    public void BadBounds_Throw(float min, float max)
    {
        // Bounds outside 0–1, or a min equal to max, are refused when the chain is built.
        Assert.ThrowsAny<ArgumentException>(() => new RecordingProgress().Scale(min, max));
    }

    [Fact]
    public void NullProgress_StaysNullThroughTheChain()
    {
        // Scale and Throttle on a null progress return null, so an optional progress can be
        // chained without checks.
        Assert.Null(((IProgress<ProgressStatus>)null).Scale(0f, 0.5f).Throttle(0.1f));
    }
}

public class ThrottledProgressTests
{
    private static readonly (float, string)[] Steps =
        { (0f, "start"), (0.1f, "a"), (0.2f, "b"), (0.3f, "c"), (0.4f, "d"), (0.6f, "e"), (1f, "f") };

    [Fact]
    public void ForwardsStartStepsAndEnd_CollatingDroppedLabels()
    {
        var global = new RecordingProgress();
        var throttled = global.Throttle(0.25f);

        // With step 0.25: 0 is forwarded, 0.1 and 0.2 are held, 0.3 goes out carrying 'a,b,c', 0.4
        // is held, 0.6 goes out with 'd,e', and 1 comes last.
        foreach (var (p, l) in Steps) throttled.Report(new ProgressStatus(p, l));

        Assert.Equal(new[] { 0f, 0.3f, 0.6f, 1f }, global.Reports.Select(r => r.Percent));
        Assert.Equal(new[] { "start", "a,b,c", "d,e", "f" }, global.Reports.Select(r => r.Label));
    }

    [Fact]
    public void WithoutCollating_KeepsEachForwardedLabel()
    {
        var global = new RecordingProgress();
        var throttled = global.Throttle(0.25f, collateLabels: false);

        foreach (var (p, l) in Steps) throttled.Report(new ProgressStatus(p, l));

        // Same forwarding points, but each keeps only its own label, so held labels such as 'a'
        // and 'd' are dropped.
        Assert.Equal(new[] { "start", "c", "e", "f" }, global.Reports.Select(r => r.Label));
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(1.5f)]
    public void BadStep_Throws(float step)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new RecordingProgress().Throttle(step));
    }
}

public class CommonExtensionsTests
{
    private enum Sample
    {
        [Description("Nice name")] Described,
        Plain,
    }

    [Fact]
    public void EnumFriendlyString_UsesDescriptionElseName()
    {
        Assert.Equal("Nice name", Sample.Described.ToFriendlyString());
        Assert.Equal("Plain", Sample.Plain.ToFriendlyString());
        Assert.Null(((Sample)7).GetDescription());
    }

    [Fact]
    public void ReadToEnd_MemoryStreamWhole_OtherStreamsFromPosition()
    {
        // ReadToEnd on a MemoryStream returns the whole buffer even from position 2, while other
        // streams are read from where they stand, here one byte in.
        var memory = new MemoryStream(new byte[] { 1, 2, 3 }) { Position = 2 };
        var buffered = new BufferedStream(new MemoryStream(new byte[] { 1, 2, 3 }));
        buffered.ReadByte();

        Assert.Equal(new byte[] { 1, 2, 3 }, memory.ReadToEnd());
        Assert.Equal(new byte[] { 2, 3 }, buffered.ReadToEnd());
    }

    [Fact]
    public void ToReadOnlyList_KeepsListsCopiesOthers()
    {
        var list = new List<int> { 1, 2 };

        // An existing List is returned as is; any other sequence is copied into a new list.
        Assert.Same(list, list.ToReadOnlyList());
        Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).ToReadOnlyList());
        Assert.Throws<ArgumentNullException>(() => ((IEnumerable<int>)null).ToReadOnlyList());
    }

    [Fact]
    public void GetResource_MissingResourceThrows()
    {
        Assert.Throws<InvalidOperationException>(() => Assembly.GetExecutingAssembly().GetResource("No.Such.Resource"));
    }
}
