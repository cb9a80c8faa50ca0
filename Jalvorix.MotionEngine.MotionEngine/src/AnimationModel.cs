using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.MotionEngine;

/// <summary>
/// Used as the root for all traversals of Nodes and their descendants, as well as their Bones and Attributes.
/// </summary>
public class AnimationModel : IAnimatableTarget
{
    /// <summary>
    /// Identifier for the model; it is not used for path resolution.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// The root node, the one without a parent. Root nodes known by convention are called "Hips" and "Armature".
    /// </summary>
    public required Node Root { get; set; }

    public string? NameSpace { get; set; }

    //implement IAnimatableTarget
    public void PlayCurveForKeyAtTime(IAnimationPath path, ICurve curve, TimeStruct time)
    {
        // Non-node paths throw, while empty or unresolved node paths are silently ignored.
        ArgumentNullException.ThrowIfNull(path, nameof(path));
        ArgumentNullException.ThrowIfNull(curve, nameof(curve));
        if (path is not NodeAnimationPath nodeAnimationPath)
        {
            throw new InvalidPathException(path, "Path is not of expected NodeAnimationPath type");
        }

        // If we can't backtrack the path to an object in the scene hierarchy, ignore it for now
        if (nodeAnimationPath.IsEmpty())
        {
            return;
        }

        if (!TryResolveAnyNodeSegments(nodeAnimationPath.Segments, out var resolvedTarget))
        {
            return;
        }

        // When an attribute key is set, the curve goes to every attribute with a matching name,
        // not to the node itself.
        if (nodeAnimationPath.AttributeSegment.AttributeKey != null)
        {
            var attributeSegment = nodeAnimationPath.AttributeSegment;
            if (attributeSegment.AttributeKey == null)
            {
                throw new InvalidPathException(nodeAnimationPath, "AttributeKey of AttributeSegment cannot be null");
            }

            foreach (var attribute in resolvedTarget.Attributes)
            {
                if (attribute is not IAnimatedPropertySegments animatedAttribute)
                {
                    continue;
                }

                if (!animatedAttribute.Name.Equals(attributeSegment.AttributeKey))
                {
                    continue;
                }

                // We do a last access test to prevent possible crashes down the line
                if (nodeAnimationPath.PropertySegment == null)
                {
                    throw new InvalidPathException(path, $"Path is out of bounds after AttributeSegment");
                }

                animatedAttribute.EvaluateCurveAndApplyToPropertySegment(nodeAnimationPath.PropertySegment, curve, time);
            }
        }
        else
        {
            // We do a last access test to prevent possible crashes down the line
            if (nodeAnimationPath.PropertySegment == null)
            {
                throw new InvalidPathException(path, $"Path is out of bounds after all NodeSegments");
            }

            resolvedTarget.EvaluateCurveAndApplyToPropertySegment(nodeAnimationPath.PropertySegment, curve, time);
        }
    }

    /// <summary>
    /// Follows child names from Root, taking the first match at each level. An empty sequence
    /// resolves to Root, and any missing name returns false.
    /// </summary>
    public bool TryResolveAnyNodeSegments(IEnumerable<NodeSegment> nodeAnimationPath, [MaybeNullWhen(false)] out Node target)
    {
        target = Root;

        foreach (var animationPath in nodeAnimationPath)
        {
            Node? newTarget = null;
            foreach (var subTarget in target.Children)
            {
                if (subTarget.Name == animationPath.Name)
                {
                    newTarget = subTarget;
                    break;
                }
            }

            if (newTarget == null)
            {
                return false;
            }

            target = newTarget;
        }

        return true;
    }
}
