using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Nodes.AnimationPath;

namespace Jalvorix.MotionEngine.Nodes.Constraints;

/// <summary>
/// Points at one node of an animated model: the reference key picks the target under the
/// constraint's layer path (as a curve collection's key does), the path picks the node below the
/// target's root.
/// </summary>
public record NodeReference(AnimatableReferenceKey ReferenceKey, NodeAnimationPath Path);
