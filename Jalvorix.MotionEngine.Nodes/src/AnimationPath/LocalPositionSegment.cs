namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// The node's local position, driven by a Vector3 curve.
/// </summary>
public readonly record struct LocalPositionSegment : INodeAttributePropertySegment;
