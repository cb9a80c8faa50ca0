namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// The node's local scale, driven by a Vector3 curve.
/// </summary>
public readonly record struct LocalScaleSegment : INodeAttributePropertySegment;
