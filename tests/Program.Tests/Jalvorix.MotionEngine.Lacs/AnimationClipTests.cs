/*
 * Tests an animation clip's time span, a layer's range and time mapping, and lookup of animatable
 * targets by path. Stub curves supply only start and end times, so the span assertions depend on
 * which curves count, not on their values.
 */
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.Lacs;

public class AnimationClipTests
{
    // A curve spanning [start, end]; only here to give the clip key ranges.
    private sealed class SpanCurve(double start, double end, bool empty = false) : ICurve<float>
    {
        public float Evaluate(TimeStruct time) => 0f;
        public bool IsEmpty => empty;
        public TimeStruct GetStartTime() => TimeStruct.FromSeconds(start);
        public TimeStruct GetEndTime() => TimeStruct.FromSeconds(end);
    }

    /// <summary>
    /// Equality is by reference, so each new PathKey is a distinct dictionary key and one layer can
    /// hold several curves.
    /// </summary>
    private sealed class PathKey : IAnimationPath
    {
        public bool Equals(IAnimationPath other) => ReferenceEquals(this, other);
    }

    /// <summary>
    /// Puts every curve under the single reference key 'target', each at its own path.
    /// </summary>
    private static AnimationLayer Layer(string name, params ICurve[] curves) => new(name)
    {
        Action = new AnimationAction
        {
            CurveCollection = new Dictionary<AnimatableReferenceKey, CurveCollection>
            {
                [new AnimatableReferenceKey("target")] = new CurveCollection
                {
                    Curves = curves.ToDictionary(c => (IAnimationPath)new PathKey(), c => c),
                },
            },
        },
    };

    [Fact]
    public void Duration_spans_the_non_empty_curves_of_all_layers()
    {
        // Layers a [1, 3] and b [2, 5] span 1 to 5, so 4 seconds; the empty curve on c and the
        // layer without an action don't count.
        var clip = new AnimationClip("clip");
        clip.Layers.Add(Layer("a", new SpanCurve(1, 3)));
        clip.Layers.Add(Layer("b", new SpanCurve(2, 5)));
        clip.Layers.Add(Layer("c", new SpanCurve(0, 100, empty: true)));
        clip.Layers.Add(new AnimationLayer("no action"));

        Assert.Equal(TimeStruct.FromSeconds(4.0), clip.Duration);
        Assert.True(clip.TryGetLayerMinimumTime(out var start));
        Assert.Equal(TimeStruct.FromSeconds(1.0), start);
    }

    [Fact]
    public void A_clip_without_curves_lasts_zero()
    {
        // With only an empty curve there is no span: Duration is zero and no minimum time is
        // found, which leaves start at zero.
        var clip = new AnimationClip("clip");
        clip.Layers.Add(Layer("a", new SpanCurve(0, 100, empty: true)));

        Assert.Equal(TimeStruct.Zero, clip.Duration);
        Assert.False(clip.TryGetLayerMinimumTime(out var start));
        Assert.Equal(TimeStruct.Zero, start);
    }

    [Theory]
    [InlineData(9.0, false, true)]
    [InlineData(10.0, false, false)]
    [InlineData(20.0, false, false)]
    [InlineData(21.0, false, true)]
    [InlineData(21.0, true, false)]
    [InlineData(9.0, true, true)]
    public void Layer_range_is_inclusive_and_held_after_its_end(double seconds, bool holdLastFrame, bool outOfRange)
    {
        // The range [10, 20] is inclusive at both ends: 9 and 21 fall outside, 10 and 20 inside.
        // HoldLastFrame keeps times after 20 in range but not those before 10.
        var layer = new AnimationLayer("layer") { Range = new TimeRange(10.0, 20.0), HoldLastFrame = holdLastFrame };

        Assert.Equal(outOfRange, layer.IsOutOfRange(TimeStruct.FromSeconds(seconds)));
    }

    [Fact]
    public void Action_time_is_shifted_to_the_range_start_then_transformed()
    {
        var layer = new AnimationLayer("layer") { Range = new TimeRange(10.0, 20.0) };
        // Action time is global time minus the range start: 12 - 10 = 2.
        Assert.Equal(TimeStruct.FromSeconds(2.0), layer.GetActionTime(TimeStruct.FromSeconds(12.0)));

        layer.TimeTransform = new TimeOffset { StartTime = TimeStruct.FromSeconds(5.0) };
        // The offset is applied after that shift: 2 + 5 = 7.
        Assert.Equal(TimeStruct.FromSeconds(7.0), layer.GetActionTime(TimeStruct.FromSeconds(12.0)));
        // With no Blend curve set, the weight is 1.
        Assert.Equal(1f, layer.GetBlendValueAtTime(TimeStruct.FromSeconds(12.0)));
    }

    [Fact]
    public void Target_map_finds_a_target_by_a_separately_built_path()
    {
        var map = new AnimatableTargetCollection();
        var target = new NullTarget();
        map.Collection.Add(AnimatablePathFactory.PathFor().Layer("base").Layer("loop").Key("model"), target);

        // Paths compare by their segments in order and their key, not by reference: the same
        // layers reversed, or another key, are not found.
        Assert.True(map.TryGetTarget(new AnimatablePath([new LayerSegment("base"), new LayerSegment("loop")], "model"), out var found));
        Assert.Same(target, found);
        Assert.False(map.TryGetTarget(new AnimatablePath([new LayerSegment("loop"), new LayerSegment("base")], "model"), out _));
        Assert.False(map.TryGetTarget(new AnimatablePath([new LayerSegment("base"), new LayerSegment("loop")], "other"), out _));
    }

    private sealed class NullTarget : IAnimatableTarget
    {
        /// <summary>
        /// Does nothing; only its identity is checked.
        /// </summary>
        public void PlayCurveForKeyAtTime(IAnimationPath path, ICurve value, TimeStruct time) { }
    }
}
