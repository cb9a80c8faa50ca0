/*
 * Bundles a time segment, four boolean loop options and an optional feather time into one value.
 */
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.AnimationEditor.Server.Extensions;

public struct LoopParameters
{
    public TimeRange Segment;

    public bool ApplyLoopMagic;
    public bool StartFromOrigin;
    public bool LockAxis;
    public bool CloseLoop;

    public TimeStruct? Feather;
}
