/*
 * Checks that NodeAnimationPath compares by value. Separately built paths with the same node
 * names, attribute and property must find the same dictionary or hash-set entry, and a difference
 * in any one part must give a different key.
 */
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.Nodes.AnimationPath;

namespace Program.Tests.Nodes;

public class NodeAnimationPathTests
{
    /// <summary>
    /// Node names become NodeSegments in the order given; a null attribute still produces an
    /// AttributeSegment.
    /// </summary>
    private static NodeAnimationPath Path(INodeAttributePropertySegment property, string attribute = null, params string[] nodes) =>
        new(nodes.Select(n => new NodeSegment(n)).ToArray())
        {
            AttributeSegment = new AttributeSegment(attribute),
            PropertySegment = property,
        };

    [Fact]
    public void Paths_built_separately_find_the_same_dictionary_entry()
    {
        var curves = new Dictionary<IAnimationPath, string>
        {
            [Path(new LocalPositionSegment(), null, "Hips", "Spine")] = "position",
            [Path(new LocalRotationSegment(true), null, "Hips", "Spine")] = "rotation",
        };

        // Built the other way the callers build paths: segments inserted from the node upwards.
        var lookup = new NodeAnimationPath();
        // Spine goes in first and Hips is then inserted before it, giving the same Hips, Spine
        // order the helper builds; AttributeSegment is not set here, yet the path must still match
        // keys built with a null attribute.
        lookup.Segments.Insert(0, new NodeSegment { Name = "Spine" });
        lookup.Segments.Insert(0, new NodeSegment { Name = "Hips" });
        lookup.PropertySegment = new LocalPositionSegment();

        Assert.Equal("position", curves[lookup]);
        // Euler and quaternion curves drive the same rotation, so layers keyed either way blend.
        Assert.Equal("rotation", curves[Path(new LocalRotationSegment(false), null, "Hips", "Spine")]);
    }

    [Theory]
    [InlineData("Hips", null, "position")]
    [InlineData("Spine/Hips", null, "position")]
    [InlineData("Hips/Spine", "skinnedMesh", "position")]
    [InlineData("Hips/Spine", null, "scale")]
    public void Paths_that_differ_in_any_part_are_different_keys(string nodes, string attribute, string property)
    {
        var reference = Path(new LocalPositionSegment(), null, "Hips", "Spine");
        // Only the "scale" case swaps the property; the other cases vary the node names or the
        // attribute against the reference.
        INodeAttributePropertySegment segment = property == "scale" ? new LocalScaleSegment() : new LocalPositionSegment();
        var other = Path(segment, attribute, nodes.Split('/'));

        Assert.False(reference.Equals((IAnimationPath)other));
        // Goes through the set's hashing as well as Equals, so both must tell the paths apart.
        Assert.DoesNotContain(other, new HashSet<IAnimationPath> { reference });
    }

    [Fact]
    public void IsEmpty_only_when_nothing_is_set()
    {
        Assert.True(new NodeAnimationPath().IsEmpty());
        // No node names address the root, which is not empty.
        Assert.False(Path(new LocalPositionSegment()).IsEmpty());
    }
}
