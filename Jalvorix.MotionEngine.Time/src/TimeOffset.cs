/*
 * Shifts a source time by StartTime, which is zero ticks until set.
 */
namespace Jalvorix.MotionEngine.Time
{
    public class TimeOffset : ITimeTransformer
    {
        public TimeStruct StartTime { get; set; }
        
        public TimeStruct TimeTransform(TimeStruct sourceTime)
        {
            return StartTime + sourceTime;
        }
    }
}
