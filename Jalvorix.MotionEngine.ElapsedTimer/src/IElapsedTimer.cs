/*
 * Defines how callers read elapsed time as a TimeStruct.
 */
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.ElapsedTimer;

public interface IElapsedTimer
{
    TimeStruct ElapsedTime();
}
