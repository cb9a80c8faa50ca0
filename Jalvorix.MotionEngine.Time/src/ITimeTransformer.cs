/*
 * Contract for mapping a source time onto another time.
 */
namespace Jalvorix.MotionEngine.Time
{
    public interface ITimeTransformer
    {
        TimeStruct TimeTransform(TimeStruct sourceTime);
    }
}
