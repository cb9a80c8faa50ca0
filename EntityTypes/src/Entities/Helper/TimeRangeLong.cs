using System;
using MessagePack;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;


namespace Entities.Helper
{
    /// <summary>
    /// Tick-based twin of TimeRange using long-backed TimeLong. It has the same key layout.
    /// </summary>
    [MessagePackObject()]
    public class TimeRangeLong : ITimeRange
        , ICopyable, ICloneable
    {        
        [Key(0)]
        [ExposedProperty("Start", false, false)]
        public TimeLong start;
        
        [Key(1)]
        [ExposedProperty("End", false, false)]
        public TimeLong end;
        

        #region Constructor

        /// <summary>
        /// Constructor to be used by serialization.
        /// </summary>
        [SerializationConstructor()]
        public TimeRangeLong(TimeLong start, TimeLong end)
        {
            this.start = start;
            this.end = end;
        }
        
        /// <summary>
        /// A copy constructor.
        /// </summary>
        public TimeRangeLong(ITimeRange animationRange)
        {
            // Copies through ticks, so a float-based ITimeRange is converted at tick resolution.
            start.SetTicks(animationRange.GetStart().GetTicks());
            end.SetTicks(animationRange.GetEnd().GetTicks());
        }

        /// <summary>
        /// A creator consturctor from seconds.
        /// </summary>
        public TimeRangeLong(double start, double end)
        {
            // SetSecondsDouble is called on public fields, so the change is made on the fields
            // themselves.
            this.start.SetSecondsDouble(start);
            this.end.SetSecondsDouble(end);
        }

        /// <summary> Basic empty constructor. 
        /// Set start and end times to zero seconds.
        /// </summary>
        public TimeRangeLong() : this(0.0, 0.0)
        {

        }

        #endregion Constructor

        
        #region Interface

        [IgnoreMember]
        public TimeLong duration => end - start;
        
        /// <summary>
        /// Return this duration but if it's negative, return zero.
        /// </summary>
        [IgnoreMember]
        public TimeLong nonNegativeDuration => new TimeLong(Math.Max(0L, duration.GetTicks()));

        [IgnoreMember]
        ITime ITimeRange.duration => duration;
        
        [IgnoreMember]
        ITime ITimeRange.nonNegativeDuration => nonNegativeDuration;
        
        
        public TimeLong GetStart() => start;
        public TimeLong GetEnd() => end;
        public bool     IsInside(ITime time) => time.GetSecondsDouble() >= start.GetSecondsDouble()&& time.GetSecondsDouble() <= end.GetSecondsDouble();
        public bool     IsOverlap(ITimeRange otherRange) => start.GetSecondsDouble() <= otherRange.GetEnd().GetSecondsDouble() && end.GetSecondsDouble() >= otherRange.GetStart().GetSecondsDouble();
        public ITimeRange Merge(ITimeRange otherRange)
        {
            start = TimeLong.Min(start, otherRange.GetStart().GetTicks());
            end = TimeLong.Max(end, otherRange.GetEnd().GetTicks());

            return this;
        }

        /// <summary>
        /// The parameters are passed straight to the TimeLong constructor, whatever unit they are
        /// named for.
        /// </summary>
        public ITimeRange Merge(double startTicks, double endTicks)
        {
            start = TimeLong.Min(start, new TimeLong(startTicks));
            end = TimeLong.Max(end, new TimeLong(endTicks));
            
            return this;
        }
        
        /// <summary> Copies the start and end times of the other range.
        /// </summary>
        public void Set(TimeRangeLong otherRange)
        {
            start = otherRange.start;
            end = otherRange.end;
        }

        /// <summary> Copies the start and end times of the other range.
        /// </summary>
        public void Set(ITimeRange otherRange)
        {
            start.SetTicks(otherRange.GetStart().GetTicks());
            end.SetTicks(otherRange.GetEnd().GetTicks());
        }

        /// <summary> Replaces time with zeros.
        /// </summary>
        public void SetZero()
        {
            start = TimeLong.zero;
            end = TimeLong.zero;
        }


        /// <summary> Return a one-liner string of this struct.
        /// </summary>
        public override string ToString()
        {
            return $"{{{start}, {end}}}";
        }

        #endregion Interface

        
        #region Interface

        public override bool Equals(object obj)
        {
            if (obj is TimeRangeLong other)
            {
                return this == other;
            }

            return base.Equals(obj);
        }

        /// <summary>
        /// Hashes both endpoints, unlike TimeRange, so shifted ranges of the same length hash
        /// differently.
        /// </summary>
        public override int GetHashCode()
        {
            return (end, start).GetHashCode();
        }
        
        #endregion Interface


        
        #region Interface
        /// <summary>
        /// Accepts any ITimeRange, not just TimeRangeLong, and copies through ticks.
        /// </summary>
        public void CopyFrom(ICopyable copyable)
        {
            if (copyable is ITimeRange otherAnimRange)
            {
                start.SetTicks(otherAnimRange.GetStart().GetTicks());
                end.SetTicks(otherAnimRange.GetEnd().GetTicks());
            }
        }

        /// <summary>Returns TRUE if the animRange is zero in length.</summary>                 
        public bool IsZeroLength() => duration == TimeLong.zero;

        public void SetStart(ITime time)
        {
            start.SetTicks(time.GetTicks());
        }

        public void SetEnd(ITime time)
        {
            end.SetTicks(time.GetTicks());
        }

        public void SetStart(TimeLong time)
        {
            start = time;
        }

        public void SetEnd(TimeLong time)
        {
            end = time;
        }
        
        /// <summary>
        /// Explicit interface forms box the TimeLong as ITime. The public GetStart and GetEnd
        /// return the concrete type.
        /// </summary>
        ITime ITimeRange.GetStart() => start;

        ITime ITimeRange.GetEnd() => end;
        

        #endregion Interface


        #region Object Interface


        /// <summary> Returns a new instance with the exact same properties.
        /// </summary>                
        object ICloneable.Clone()
        {
            return new TimeRangeLong(start, end);
        }

        /// <summary> Returns a new instance with the exact same properties.
        /// </summary>                
        public TimeRangeLong Clone()
        {
            return new TimeRangeLong(start, end);
        }

        #endregion Object Interface


        #region Operator Overloading

        /// <summary>
        /// Returns a new TimeRange from the sum of this and b.
        /// </summary>
        public static TimeRangeLong operator+(TimeRangeLong a, TimeRangeLong b)
        {
            return new TimeRangeLong(a.start+ b.start, a.end+ b.end);
        }
        
        /// <summary>
        /// Returns a new TimeRange from the sum of this and translate.
        /// </summary>
        public static TimeRangeLong operator +(TimeRangeLong a, TimeLong translate)
        {
            return new TimeRangeLong(a.start + translate, a.end + translate);
        }

        /// <summary>
        /// Returns true if all the components of this are equal to all the components of b.
        /// </summary>
        public static bool operator ==(TimeRangeLong a, TimeRangeLong b)
        {
            if (a is null && b is null)
            {
                return true;
            }

            if (a is null || b is null)
            {
                return false;
            }
            
            return a.start == b.start && a.end == b.end;
        }

        /// <summary>
        /// Returns true if one or more components of this are different from all the components of b.
        /// </summary>
        public static bool operator !=(TimeRangeLong a, TimeRangeLong b)
        {
            if (a is null && b is null)
            {
                return false;
            }

            if (a is null || b is null)
            {
                return true;
            }

            return a.start != b.start || a.end != b.end;
        }

        public static bool operator ==(TimeRangeLong a, (TimeLong, TimeLong) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }
        
        public static bool operator !=(TimeRangeLong a, (TimeLong, TimeLong) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }
        
        /// <summary>
        /// Relies on TimeLong comparing against a double, taken here as seconds.
        /// </summary>
        public static bool operator ==(TimeRangeLong a, (double, double) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }
        
        public static bool operator !=(TimeRangeLong a, (double, double) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }

        #endregion Operator
    }
}
