namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// The last segment of a node path: the property of the node, or of its attribute, that a curve
/// drives. Implementations compare by value, since paths holding them are dictionary keys.
/// </summary>
public interface INodeAttributePropertySegment
{
}
