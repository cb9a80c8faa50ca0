namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// One step of a node path: the name of a child node.
/// </summary>
public readonly record struct NodeSegment(string Name);
