using System;
using MessagePack;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;

namespace Entities.Helper
{
    /// <summary>
    /// Range stored as two float-second Time values. Keys 0 and 1 give a compact array layout when
    /// serialized.
    /// </summary>
    [MessagePackObject()]
    public class TimeRange : ITimeRange
        , ICopyable, ICloneable
    {        
        [Key(0)]
        [ExposedProperty("Start", false, false)]
        public Time start { get; private set; }
        
        [Key(1)]
        [ExposedProperty("End", false, false)]
        public Time end   { get; private set; }

        public void SetStart(Time time)
        {
            start = time;
        }

        public void SetStart(float time)
        {
            start = new Time(time);
        }

        public void SetStart(ITime time)
        {
            start = new Time(time.GetSeconds());
        }

        public void SetEnd(ITime time)
        {
            end = new Time(time.GetSeconds());
        }

        public void SetEnd(Time  time)
        {
            end = time;
        }

        public void SetEnd(float time)
        {
            end = new Time(time);
        }

        public void Set(TimeRange otherRange)
        {
            start = otherRange.start;
            end = otherRange.end;
        }


        #region Constructor

        /// <summary>
        /// Constructor to be used by serialization.
        /// </summary>
        [SerializationConstructor()]
        public TimeRange(Time start, Time end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// A copy constructor.
        /// </summary>
        public TimeRange(TimeRange otherRange)
        {
            start = otherRange.start;
            end = otherRange.end;
        }

        /// <summary>
        /// A copy constructor.
        /// </summary>
        public TimeRange(ITimeRange otherRange)
        {
            start = new Time(otherRange.GetStart().GetSeconds());
            end = new Time(otherRange.GetEnd().GetSeconds());
        }

        /// <summary>
        /// A creator constructor from floats.
        /// </summary>
        public TimeRange(float start, float end)
        {
            this.start = new Time(start);
            this.end = new Time(end);
        }

        /// <summary> Basic empty constructor. 
        /// Set start and end times to zero seconds.
        /// </summary>
        public TimeRange() : this(0.0f, 0.0f)
        {

        }
        #endregion Constructor

        
        #region Interface
        
        [IgnoreMember]
        public ITime duration => end - start;

        [IgnoreMember]
        public ITime nonNegativeDuration => new Time(Mathf.Max(0f, duration.GetSeconds()));
        
        public  ITime GetStart() => start;
        public  ITime GetEnd() => end;
        /// <summary>
        /// Both ends are inclusive, and the range is assumed to have start &lt;= end.
        /// </summary>
        public  bool  IsInside(ITime time) => time.GetSeconds() >= start.GetSeconds()&&  time.GetSeconds() <= end.GetSeconds();
        /// <summary>
        /// Touching ranges count as overlapping, since shared endpoints pass.
        /// </summary>
        public  bool  IsOverlap(ITimeRange otherRange) => start.GetSeconds() <= otherRange.GetEnd().GetSecondsDouble() && end.GetSeconds() >= otherRange.GetStart().GetSeconds();
        /// <summary>
        /// Changes this instance in place and returns it; it does not create a new range.
        /// </summary>
        public ITimeRange Merge(ITimeRange otherRange)
        {
            start = TimeHelper.Min(start, otherRange.GetStart().GetSeconds());
            end = TimeHelper.Max(end, otherRange.GetEnd().GetSeconds());

            return this;
        }

        public override bool Equals(object obj)
        {
            if (obj is TimeRange other)
            {
                return this == other;
            }

            return base.Equals(obj);
        }

        /// <summary>
        /// Equal ranges have equal durations, so hashing the duration keeps it consistent with ==.
        /// Shifted ranges of the same length collide.
        /// </summary>
        public override int GetHashCode()
        {
            return (end - start).GetHashCode();
        }
        
        #endregion Interface

        #region Method
        
        
        /// <summary>
        /// Merge the current time into the provided start and end time and store it all here.
        /// </summary>
        public TimeRange Merge(Time start, Time end)
        {
            this.start = TimeHelper.Min(this.start, start);
            this.end = TimeHelper.Max(this.end, end);

            return this;
        }

        #endregion Method

        
        #region Interface
        
        /// <summary> Replaces time with zeros.
        /// </summary>
        public void SetZero()
        {
            start = Time.zero;
            end = Time.zero;
        }


        /// <summary> Return a one-liner string of this struct.
        /// </summary>
        public override string ToString()
        {
            return $"{{{start}, {end}}}";
        }

        /// <summary>
        /// Any argument that is not a TimeRange is ignored without error.
        /// </summary>
        public void CopyFrom(ICopyable copyable)
        {
            if (copyable is TimeRange otherRange)
            {
                start = otherRange.start;
                end = otherRange.end;
            }
        }

        #endregion Interface


        #region Object Interface


        /// <summary> Returns a new instance with the exact same properties.
        /// </summary>                
        object ICloneable.Clone()
        {
            return new TimeRange(start, end);
        }

        /// <summary> Returns a new instance with the exact same properties.
        /// </summary>                
        public TimeRange Clone()
        {
            return new TimeRange(start, end);
        }

        #endregion Object Interface

        #region Operator Overloading

        /// <summary>
        /// Returns a new TimeRange from the sum of this and b.
        /// </summary>
        public static TimeRange operator+(TimeRange a, TimeRange b)
        {
            // Adds componentwise, so the duration is the sum of both durations.
            return new TimeRange(a.start+ b.start, a.end+ b.end);
        }

        /// <summary>
        /// Returns a new TimeRange from the sum of this timeRange and translate.
        /// </summary>
        public static TimeRange operator +(TimeRange a, Time translate)
        {
            return new TimeRange(a.start + translate, a.end + translate);
        }

        /// <summary>
        /// Returns true if all the components of this are equal to all the components of b.
        /// </summary>
        public static bool operator ==(TimeRange a, TimeRange b)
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
        public static bool operator !=(TimeRange a, TimeRange b)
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

        public static bool operator ==(TimeRange a, (Time, Time) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }
        
        public static bool operator !=(TimeRange a, (Time, Time) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }
        
        public static bool operator ==(TimeRange a, (float, float) b)
        {
            return a.start == b.Item1 && a.end == b.Item2;
        }
        
        public static bool operator !=(TimeRange a, (float, float) b)
        {
            return a.start != b.Item1 || a.end != b.Item2;
        }

        #endregion Operator
    }
}
