/*
 * Pairs an animation model node with a Guid, and as a record two instances are equal when both
 * values match.
 */
using System;
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.StudioToMotionEngine {
    public record EntityId(AnimationModel Node, Guid Id);
}
