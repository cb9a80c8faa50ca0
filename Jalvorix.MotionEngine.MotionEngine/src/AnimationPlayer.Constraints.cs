using System.Numerics;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Nodes.Constraints;

namespace Jalvorix.MotionEngine.MotionEngine;

public partial class AnimationPlayer
{
    /// <summary>
    /// Applies the constraints the clip's layers collected, in layer order, to the values the
    /// layers buffered, before anything is written to the targets. Each constraint acts at its
    /// layer's weight, as scaled down by the layers after it.
    /// </summary>
    private void ApplyConstraints(ConstraintBuffer constraintBuffer, IAnimatableTargetMap targetMap, Dictionary<IAnimatableTarget, AnimatableTargetPropertyBuffer> targetBuffers)
    {
        foreach (var entry in constraintBuffer.GetConstraints())
        {
            switch (entry.constraint)
            {
                case PreTransformConstraint preTransformConstraint:
                    ApplyPreTransformConstraint(preTransformConstraint, entry, targetMap, targetBuffers);
                    break;
                default:
                    throw new NotSupportedException($"Constraint of type {entry.constraint?.GetType()} is not supported.");
            }
        }
    }

    /// <summary>
    /// Moves the referenced node's buffered local position to R * position + T and its buffered
    /// local rotation to R * rotation. A node the layers wrote no position or rotation for keeps
    /// that value as it is.
    /// </summary>
    private void ApplyPreTransformConstraint(PreTransformConstraint constraint, ConstraintBuffer.ConstraintStruct entry, IAnimatableTargetMap targetMap, Dictionary<IAnimatableTarget, AnimatableTargetPropertyBuffer> targetBuffers)
    {
        var reference = constraint.NodeReference;
        if (reference?.Path == null) { return; }

        // The target is found as a curve collection's is: under the layer path the constraint was
        // collected at, with the reference's key.
        var path = new AnimatablePath(entry.layerPath, reference.ReferenceKey.Key);
        if (!targetMap.TryGetTarget(path, out var target) || target == null) { return; }

        if (!targetBuffers.TryGetValue(target, out var targetBuffer))
        {
            // Grab a buffer from the pool.
            targetBuffer = _bufferPool.Get();
            targetBuffers.Add(target, targetBuffer);
        }

        var rotateOffset = constraint.RotateOffset?.Evaluate(entry.Time) ?? Quaternion.Identity;
        var translateOffset = constraint.TranslateOffset?.Evaluate(entry.Time) ?? Vector3.Zero;
        if (entry.BlendValue < 1f)
        {
            rotateOffset = QuaternionExtensions.SlerpUnclamped(Quaternion.Identity, rotateOffset, entry.BlendValue);
            translateOffset *= entry.BlendValue;
        }

        var nodeSegments = reference.Path.Segments.ToArray();
        var positionPath = new NodeAnimationPath(nodeSegments) { AttributeSegment = reference.Path.AttributeSegment, PropertySegment = new LocalPositionSegment() };
        var rotationPath = new NodeAnimationPath(nodeSegments) { AttributeSegment = reference.Path.AttributeSegment, PropertySegment = new LocalRotationSegment(false) };

        var positions = targetBuffer.GetVectors();
        if (positions.TryGetValue(positionPath, out var position))
        {
            positions[positionPath] = rotateOffset.MultiplyWithVector(position) + translateOffset;
        }

        var rotations = targetBuffer.GetRotations();
        if (rotations.TryGetValue(rotationPath, out var rotation))
        {
            rotations[rotationPath] = rotateOffset * rotation;
        }
    }
}
