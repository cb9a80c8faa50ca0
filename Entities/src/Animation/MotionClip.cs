/*
 * Declares a MessagePack-serializable AnimationClip subtype that adds no members of its own.
 */
using MessagePack;

namespace Entities.Animation {
    [MessagePackObject(false)]
    public class MotionClip : AnimationClip {}
}
