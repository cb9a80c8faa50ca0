using System.Text;
using Jalvorix.MotionEngine.AnimationPath;

namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// Addresses a property in a node hierarchy: the child names from the root down to the node, an
/// optional attribute of that node, and the property. Compared by value, so paths built separately
/// for the same property are the same dictionary key. Changing a path after it was used as a key
/// leaves that entry unreachable.
/// </summary>
public class NodeAnimationPath : IAnimationPath
{
    public NodeAnimationPath()
    {
    }

    public NodeAnimationPath(NodeSegment[] segments)
    {
        Segments.AddRange(segments);
    }

    /// <summary>
    /// Child names below the root; an empty list addresses the root itself.
    /// </summary>
    public List<NodeSegment> Segments { get; } = new();

    public AttributeSegment AttributeSegment { get; set; }

    public INodeAttributePropertySegment PropertySegment { get; set; }

    /// <summary>
    /// True when nothing is set: no node names, no attribute and no property.
    /// </summary>
    public bool IsEmpty()
    {
        return Segments.Count == 0 && AttributeSegment.AttributeKey == null && PropertySegment == null;
    }

    public bool Equals(IAnimationPath other)
    {
        return other is NodeAnimationPath nodePath && Equals(nodePath);
    }

    public bool Equals(NodeAnimationPath other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other is null)
        {
            return false;
        }

        return Segments.SequenceEqual(other.Segments)
               && AttributeSegment == other.AttributeSegment
               && Equals(PropertySegment, other.PropertySegment);
    }

    public override bool Equals(object obj)
    {
        return obj is NodeAnimationPath nodePath && Equals(nodePath);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var segment in Segments)
        {
            hash.Add(segment);
        }

        hash.Add(AttributeSegment);
        hash.Add(PropertySegment);
        return hash.ToHashCode();
    }

    /// <summary>
    /// For example "Hips/Spine/@skinnedMesh:BlendshapeWeightSegment { Name = smile }".
    /// </summary>
    public override string ToString()
    {
        var output = new StringBuilder();
        foreach (var segment in Segments)
        {
            output.Append(segment.Name).Append('/');
        }

        output.Append('@').Append(AttributeSegment.AttributeKey).Append(':').Append(PropertySegment);
        return output.ToString();
    }
}
