/*
 * Names the blendshape whose weight an animation path targets.
 */
using Jalvorix.MotionEngine.Nodes.AnimationPath;

namespace Jalvorix.MotionEngine.Mesh;

public readonly record struct BlendshapeWeightSegment(string Name) : INodeAttributePropertySegment;
