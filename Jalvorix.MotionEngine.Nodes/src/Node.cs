using System.Numerics;
using Jalvorix.MotionEngine.Abstraction.NodeAttribute;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Nodes;

/// <summary>
/// One transform in a model's hierarchy. The local position, rotation and scale are stored; world
/// values are derived from the parent chain whenever they are read, so changing a parent moves its
/// children with it. Nodes compare by reference: two nodes with the same name are different nodes.
/// </summary>
public class Node : IAnimatedPropertySegments
{
    public Node(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Null for a root node. Changed only through <see cref="SetParent"/>.
    /// </summary>
    public Node Parent { get; private set; }

    /// <summary>
    /// Direct children in insertion order. <see cref="SetParent"/> keeps this list and the
    /// children's Parent in step.
    /// </summary>
    public List<Node> Children { get; } = new();

    public List<NodeAttribute> Attributes { get; } = new();

    public Vector3 LocalPosition { get; private set; } = Vector3.Zero;

    public Quaternion LocalRotation { get; private set; } = Quaternion.Identity;

    public Vector3 LocalScale { get; private set; } = Vector3.One;

    /// <summary>
    /// The parent's world rotation applied after the local rotation; the local rotation of a root.
    /// </summary>
    public Quaternion WorldRotation => Parent == null ? LocalRotation : Parent.WorldRotation * LocalRotation;

    /// <summary>
    /// Inverse of the local-to-world matrix, in the column-vector layout of
    /// <see cref="NumericsHelper.ComposeMatrix"/> (translation in M14, M24, M34).
    /// </summary>
    public Matrix4x4 WorldToLocalMatrix
    {
        get
        {
            // A zero scale axis makes the matrix singular; Invert then leaves NaN values.
            Matrix4x4.Invert(LocalToWorldMatrix, out var inverted);
            return inverted;
        }
    }

    private Matrix4x4 LocalMatrix => NumericsHelper.ComposeMatrix(LocalPosition, LocalRotation, LocalScale);

    private Matrix4x4 LocalToWorldMatrix => Parent == null ? LocalMatrix : Parent.LocalToWorldMatrix * LocalMatrix;

    private Vector3 WorldPosition
    {
        get
        {
            var matrix = LocalToWorldMatrix;
            return new Vector3(matrix.M14, matrix.M24, matrix.M34);
        }
    }

    /// <summary>
    /// Per-axis product of the local scales up the chain, which ignores the rotation between the
    /// levels, so under rotated non-uniformly scaled parents it is an approximation.
    /// </summary>
    private Vector3 LossyScale => Parent == null ? LocalScale : Parent.LossyScale * LocalScale;

    public Node GetRootNode()
    {
        var node = this;
        while (node.Parent != null)
        {
            node = node.Parent;
        }

        return node;
    }

    public void SetLocalPosition(Vector3 position)
    {
        LocalPosition = position;
    }

    public void SetLocalRotation(Quaternion rotation)
    {
        LocalRotation = rotation;
    }

    public void SetLocalScale(Vector3 scale)
    {
        LocalScale = scale;
    }

    /// <summary>
    /// Sets the local rotation that gives this world rotation under the current parent.
    /// </summary>
    public void SetWorldRotation(Quaternion rotation)
    {
        LocalRotation = Parent == null ? rotation : Quaternion.Inverse(Parent.WorldRotation) * rotation;
    }

    /// <summary>
    /// Moves this node under <paramref name="parent"/>, or makes it a root when parent is null.
    /// With keepWorld the local values are solved against the new parent so the node stays where it
    /// was in the world; without it the local values stay and the node moves with its new parent.
    /// </summary>
    public void SetParent(Node parent, bool keepWorld)
    {
        for (var ancestor = parent; ancestor != null; ancestor = ancestor.Parent)
        {
            if (ReferenceEquals(ancestor, this))
            {
                throw new ArgumentException($"Node '{Name}' cannot be parented to itself or to one of its descendants.", nameof(parent));
            }
        }

        if (ReferenceEquals(parent, Parent))
        {
            return;
        }

        // World values are read while the old parent still applies.
        var worldPosition = WorldPosition;
        var worldRotation = WorldRotation;
        var worldScale = LossyScale;

        Parent?.Children.Remove(this);
        Parent = parent;
        parent?.Children.Add(this);

        if (!keepWorld)
        {
            return;
        }

        if (parent == null)
        {
            LocalPosition = worldPosition;
            LocalRotation = worldRotation;
            LocalScale = worldScale;
        }
        else
        {
            LocalPosition = parent.WorldToLocalMatrix.MultiplyPoint3X4(worldPosition);
            LocalRotation = Quaternion.Inverse(parent.WorldRotation) * worldRotation;
            LocalScale = worldScale / parent.LossyScale;
        }
    }

    /// <summary>
    /// Applies an animation curve to the local transform: a Vector3 curve to the position or scale,
    /// a Quaternion curve, or a Vector3 curve of Euler degrees (ZXY), to the rotation.
    /// </summary>
    public void EvaluateCurveAndApplyToPropertySegment(INodeAttributePropertySegment propertySegment, ICurve curve, TimeStruct time)
    {
        ArgumentNullException.ThrowIfNull(propertySegment);
        ArgumentNullException.ThrowIfNull(curve);

        switch (propertySegment)
        {
            case LocalPositionSegment:
                if (curve is not ICurve<Vector3> positionCurve)
                    throw new InvalidCurveException(curve, "Curve for a local position is not of expected ICurve<Vector3> type");

                SetLocalPosition(positionCurve.Evaluate(time));
                break;
            case LocalRotationSegment:
                switch (curve)
                {
                    case ICurve<Quaternion> rotationCurve:
                        SetLocalRotation(rotationCurve.Evaluate(time));
                        break;
                    case ICurve<Vector3> eulerCurve:
                        SetLocalRotation(eulerCurve.Evaluate(time).ToQuaternionZXY());
                        break;
                    default:
                        throw new InvalidCurveException(curve, "Curve for a local rotation is not of expected ICurve<Quaternion> or ICurve<Vector3> type");
                }

                break;
            case LocalScaleSegment:
                if (curve is not ICurve<Vector3> scaleCurve)
                    throw new InvalidCurveException(curve, "Curve for a local scale is not of expected ICurve<Vector3> type");

                SetLocalScale(scaleCurve.Evaluate(time));
                break;
            default:
                throw new ArgumentException($"{propertySegment} is not a transform segment of a node", nameof(propertySegment));
        }
    }
}
