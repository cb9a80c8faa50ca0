/*
 * Checks Node transforms: world values composed through the parent chain, reparenting that keeps
 * either world or local values, solving a local rotation from a world one, pre-order tree
 * iteration, and applying curve values to position, scale and rotation segments. Most tests start
 * from ParentAndChild, whose numbers drive the expected results. Vectors and quaternions are
 * compared within a tolerance rather than exactly.
 */
using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.Nodes;

public class NodeTests
{
    // A curve holding one value at every time; only here to feed values to the nodes.
    private sealed class ConstantCurve<T>(T value) : ICurve<T>
    {
        public T Evaluate(TimeStruct time) => value;
        public bool IsEmpty => false;
        public TimeStruct GetStartTime() => TimeStruct.Zero;
        public TimeStruct GetEndTime() => TimeStruct.Zero;
    }

    private static readonly Quaternion Yaw90 = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2);

    /// <summary>
    /// Inverts WorldToLocalMatrix to get local-to-world and reads the translation from the fourth
    /// column (M14, M24, M34), the layout this helper relies on.
    /// </summary>
    private static Vector3 WorldPosition(Node node)
    {
        Matrix4x4.Invert(node.WorldToLocalMatrix, out var localToWorld);
        return new Vector3(localToWorld.M14, localToWorld.M24, localToWorld.M34);
    }

    private static void AssertClose(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");

    /// <summary>
    /// Uses the absolute dot product, so q and -q, which are the same rotation, both pass.
    /// </summary>
    private static void AssertClose(Quaternion expected, Quaternion actual) =>
        Assert.True(MathF.Abs(Quaternion.Dot(expected, actual)) > 1 - 1e-5f, $"expected {expected}, got {actual}");

    /// <summary>
    /// Parent: at (1,0,0), turned Yaw90, scaled 2. Child: local (1,0,0), turned Yaw90, scale not
    /// set.
    /// </summary>
    private static (Node Parent, Node Child) ParentAndChild()
    {
        var parent = new Node("parent");
        parent.SetLocalPosition(new Vector3(1, 0, 0));
        parent.SetLocalRotation(Yaw90);
        parent.SetLocalScale(new Vector3(2, 2, 2));
        var child = new Node("child");
        child.SetParent(parent, false);
        child.SetLocalPosition(new Vector3(1, 0, 0));
        child.SetLocalRotation(Yaw90);
        return (parent, child);
    }

    [Fact]
    public void World_transform_follows_the_parent_chain()
    {
        var (parent, child) = ParentAndChild();

        // Scaled by 2, turned 90 degrees about Y (X goes to -Z), then moved by the parent.
        AssertClose(new Vector3(1, 0, -2), WorldPosition(child));
        // The child's world rotation is the parent's Yaw90 combined with its own Yaw90, 180
        // degrees about Y.
        AssertClose(Yaw90 * Yaw90, child.WorldRotation);
        Assert.Same(parent, child.GetRootNode());
        AssertClose(Vector3.Zero, child.WorldToLocalMatrix.MultiplyPoint3X4(new Vector3(1, 0, -2)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SetParent_keeps_world_or_local_values(bool keepWorld)
    {
        var (oldParent, child) = ParentAndChild();
        var newParent = new Node("newParent");
        newParent.SetLocalPosition(new Vector3(0, 5, 0));
        var worldBefore = WorldPosition(child);
        var rotationBefore = child.WorldRotation;

        child.SetParent(newParent, keepWorld);

        Assert.Same(newParent, child.Parent);
        Assert.Empty(oldParent.Children);
        Assert.Equal([child], newParent.Children);
        // With keepWorld, the old parent's scale of 2 moves into the child's local scale, since
        // the new parent has no scale set.
        if (keepWorld)
        {
            AssertClose(worldBefore, WorldPosition(child));
            AssertClose(rotationBefore, child.WorldRotation);
            AssertClose(new Vector3(2, 2, 2), child.LocalScale);
        }
        else
        {
            // Without keepWorld the local (1,0,0) stays and only the new parent's (0,5,0) offset
            // applies, giving (1,5,0).
            AssertClose(new Vector3(1, 0, 0), child.LocalPosition);
            AssertClose(new Vector3(1, 5, 0), WorldPosition(child));
        }
    }

    [Fact]
    public void SetParent_to_null_with_keepWorld_makes_world_values_local()
    {
        var (_, child) = ParentAndChild();

        // With no parent the world values become the local ones: position (1,0,-2) and the
        // 180-degree rotation.
        child.SetParent(null, true);

        Assert.Null(child.Parent);
        AssertClose(new Vector3(1, 0, -2), child.LocalPosition);
        AssertClose(Yaw90 * Yaw90, child.LocalRotation);
    }

    [Fact]
    public void SetParent_refuses_a_descendant()
    {
        var (parent, child) = ParentAndChild();

        // Parenting a node under its own descendant, or under itself, would form a cycle and is
        // refused.
        Assert.Throws<ArgumentException>(() => parent.SetParent(child, true));
        Assert.Throws<ArgumentException>(() => parent.SetParent(parent, false));
    }

    [Fact]
    public void SetWorldRotation_solves_the_local_rotation_under_the_parent()
    {
        var (_, child) = ParentAndChild();
        var target = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.3f);

        // The parent's world rotation is Yaw90, so the local result must be the target with that
        // rotation taken off first.
        child.SetWorldRotation(target);

        AssertClose(target, child.WorldRotation);
        AssertClose(Quaternion.Inverse(Yaw90) * target, child.LocalRotation);
    }

    [Fact]
    public void Tree_iterator_visits_each_node_before_its_children_in_order()
    {
        var root = new Node("root");
        var a = new Node("a");
        var a1 = new Node("a1");
        var b = new Node("b");
        a.SetParent(root, false);
        a1.SetParent(a, false);
        b.SetParent(root, false);

        // Children come in the order they were attached, and each subtree is finished before the
        // next sibling.
        Assert.Equal(["root", "a", "a1", "b"], new NodeTreeIterator(root).Select(n => n.Name));
    }

    [Fact]
    public void Curves_apply_to_the_segment_property()
    {
        var node = new Node("n");
        var time = TimeStruct.Zero;

        node.EvaluateCurveAndApplyToPropertySegment(new LocalPositionSegment(), new ConstantCurve<Vector3>(new Vector3(1, 2, 3)), time);
        node.EvaluateCurveAndApplyToPropertySegment(new LocalScaleSegment(), new ConstantCurve<Vector3>(new Vector3(4, 4, 4)), time);
        // With true the segment reads a Vector3 curve as Euler angles in degrees: 90 about Y gives
        // Yaw90.
        node.EvaluateCurveAndApplyToPropertySegment(new LocalRotationSegment(true), new ConstantCurve<Vector3>(new Vector3(0, 90, 0)), time);

        Assert.Equal(new Vector3(1, 2, 3), node.LocalPosition);
        Assert.Equal(new Vector3(4, 4, 4), node.LocalScale);
        AssertClose(Yaw90, node.LocalRotation);

        // With false the segment reads a Quaternion curve, which here resets the rotation.
        node.EvaluateCurveAndApplyToPropertySegment(new LocalRotationSegment(false), new ConstantCurve<Quaternion>(Quaternion.Identity), time);
        AssertClose(Quaternion.Identity, node.LocalRotation);
    }

    [Fact]
    public void Curves_of_the_wrong_type_or_segment_are_refused()
    {
        var node = new Node("n");

        // A curve whose value type does not fit the segment gives InvalidCurveException; a segment
        // type the node does not handle gives ArgumentException.
        Assert.Throws<InvalidCurveException>(() =>
            node.EvaluateCurveAndApplyToPropertySegment(new LocalPositionSegment(), new ConstantCurve<float>(1f), TimeStruct.Zero));
        Assert.Throws<ArgumentException>(() =>
            node.EvaluateCurveAndApplyToPropertySegment(new OtherSegment(), new ConstantCurve<Vector3>(Vector3.One), TimeStruct.Zero));
    }

    private readonly record struct OtherSegment : INodeAttributePropertySegment;
}
