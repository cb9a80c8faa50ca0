using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.CurveAbstraction;

/// <summary>
/// An animation curve of any value type: the part the clip and layer code needs without knowing
/// the value type (emptiness and the time span its keys cover).
/// </summary>
public interface ICurve
{
    /// <summary>
    /// True when the curve has no keys; an empty curve's start and end say nothing about a clip.
    /// </summary>
    bool IsEmpty { get; }

    TimeStruct GetStartTime();

    TimeStruct GetEndTime();
}

/// <summary>
/// A curve that gives a value of type <typeparamref name="T"/> at any time.
/// </summary>
public interface ICurve<T> : ICurve
{
    T Evaluate(TimeStruct time);
}
