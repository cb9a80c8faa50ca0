/*
 * Abstract base for keys placed on the Time axis. MessagePack union tags 0 to 7 pick the concrete
 * key, with the Bezier float and Vector3 keys under 4 and 5. Stored data depends on each tag
 * keeping its meaning.
 */
using System;
using Entities.Animation.Keys.BezierKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Keys.TimeKeys
{
    [MessagePackObject(false)]
    [Obsolete("Use AnimX version instead.")]
    [Union(0, typeof(TimeFloatKey))]
    [Union(1, typeof(TimeQuaternionKey))]
    [Union(2, typeof(TimeVector3Key))]
    [Union(3, typeof(TimeBoolKey))]
    [Union(4, typeof(BezierTimeFloatKey))]
    [Union(5, typeof(BezierTimeVector3Key))]
    [Union(6, typeof(TimeTimeKey))]
    [Union(7, typeof(TimeIntKey))]
    public abstract class TimeCurveKey : CurveKeyWithTimeDimension<Time>
    {
        public TimeCurveKey(Time time) : base(time)
        {
        }
    }
}
