/*
 * Holds a serialized animation clip: required id, name and targets, an optional source, and a
 * settable list of layers that starts empty.
 */
using System;
using System.Collections.Generic;
using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.MotionEngine.Serialization.Dto;

public class AnimationClip
{
    public required Guid Id { get; init; }

    public AnimationClipSource? ClipSource { get; init; }
    public List<AnimationLayer> Layers { get; set; } = new();
    public required string Name { get; init; }
    public required List<ClipTarget> Targets { get; init; }
}
