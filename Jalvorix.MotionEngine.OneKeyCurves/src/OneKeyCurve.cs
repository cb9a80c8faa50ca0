/*
 * Implements a curve with one value: evaluating ignores the time and returns Key, the curve never
 * reports empty, and it starts and ends at zero.
 */
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.OneKeyCurves;

public class OneKeyCurve<TKeyType> : ICurve<TKeyType> where TKeyType : struct
{
    public TKeyType Key { get; set; }

    /// <summary>
    /// Key keeps its type's default value until set.
    /// </summary>
    public OneKeyCurve()
    {
    }
    
    public OneKeyCurve(TKeyType key)
    {
        Key = key;
    }
    
    public TKeyType Evaluate(TimeStruct time)
    {
        return Key;
    }

    public bool IsEmpty => false;

    public TimeStruct GetStartTime()
    {
        return TimeStruct.Zero;
    }

    public TimeStruct GetEndTime()
    {
        return TimeStruct.Zero;
    }
}
