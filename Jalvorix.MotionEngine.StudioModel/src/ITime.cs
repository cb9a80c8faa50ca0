/*
 * Represents a point in time as a count of ticks.
 */
namespace Jalvorix.MotionEngine.StudioModel;

public interface ITime
{
    long Ticks { get; }
}
