/*
 * Pairs an animation clip with a Guid, and as a record two instances are equal when both values
 * match.
 */
using System;
using Jalvorix.MotionEngine.Lacs;
namespace Jalvorix.AnimationEditor.StudioToMotionEngine {
    public record ClipId(AnimationClip Clip, Guid Id);
}
