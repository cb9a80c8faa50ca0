using System;
using System.Numerics;

namespace Jalvorix.MotionEngine.Time
{
    public readonly partial struct TimeStruct
    {
        /// <summary>
        /// The time in seconds as the numeric type asked for (float or double at the call sites);
        /// computed in double from the ticks, then converted.
        /// </summary>
        public T GetSeconds<T>() where T : INumberBase<T>
        {
            return T.CreateChecked((double)Ticks / TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// The time as a fractional frame number at the given rate, 100 frames per second when no
        /// rate is given. Example: 1.5 s at 30 fps is frame 45.
        /// </summary>
        public T GetFramePrecise<T>(TimeFrameRate rate = null) where T : INumberBase<T>
        {
            return T.CreateChecked(GetSeconds<double>() * (rate ?? s_defaultRate).Rate);
        }
    }
}
