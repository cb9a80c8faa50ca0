namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// Names the node attribute a path drives. A null key means the path drives the node itself.
/// </summary>
public readonly record struct AttributeSegment(string AttributeKey);
