/*
 * Positional record pairing a string Id with a ClipSegment, compared by value.
 */
using Jalvorix.MotionEngine.MotionEngine;
namespace Jalvorix.AnimationEditor.Server;
public record ClipSegmentIndex(string Id, ClipSegment ClipSegment){ };
