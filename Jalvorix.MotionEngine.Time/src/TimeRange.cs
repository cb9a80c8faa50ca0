/*
 * Pairs a start and an end time; nothing enforces start before end, so Duration can be negative.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalvorix.MotionEngine.Time
{
    public struct TimeRange
    {
        [field: SuppressMessage("ReSharper", "ConvertToAutoProperty")]
        [field: SuppressMessage("ReSharper", "ConvertToAutoPropertyWhenPossible")]
        public TimeStruct Start;
        
        [field: SuppressMessage("ReSharper", "ConvertToAutoProperty")]
        [field: SuppressMessage("ReSharper", "ConvertToAutoPropertyWhenPossible")]
        public TimeStruct End;

        public static TimeRange FromTicks(long start, long end)
        {
            return new TimeRange(TimeStruct.FromTicks(start), TimeStruct.FromTicks(end));
        }

        public static readonly TimeRange Zero = FromTicks(0, 0);

        public readonly TimeStruct Duration => End - Start;

        public TimeRange(TimeStruct start, TimeStruct end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Seconds become ticks through TimeStruct.FromSeconds, which truncates toward zero.
        /// </summary>
        public TimeRange(float start, float end)
        {
            Start = TimeStruct.FromSeconds(start);
            End = TimeStruct.FromSeconds(end);
        }
        
        public TimeRange(double start, double end)
        {
            Start = TimeStruct.FromSeconds(start);
            End = TimeStruct.FromSeconds(end);
        }

        /// <summary>
        /// Start is always inclusive, and the end only when requested. For a 1 s to 2 s range, 2 s
        /// is included by default but not with endTimeInclusive false. If End is before Start, no
        /// time is included.
        /// </summary>
        public readonly bool Includes(TimeStruct time, bool endTimeInclusive = true)
        {
            return time >= Start && (endTimeInclusive ? time <= End : time < End);
        }
    }
}
