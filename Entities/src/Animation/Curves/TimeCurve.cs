/*
 * Defines the abstract MessagePack union base for obsolete keyed curves over Time, so a stored
 * curve is read back as one of eight concrete linear, flat or Bezier types picked by its union
 * index. Callers work with keys through these abstract methods without knowing the concrete curve.
 */
using System;
using Entities.Animation.Curves.FlatTime;
using Entities.Animation.Curves.LinearCurves;
using Entities.Animation.Curves.TimeCurves.BezierCurves;
using Entities.Animation.Keys;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves
{
    /// <summary>
    /// Union indices are stored with serialized curves, so they must never be renumbered.
    /// </summary>
    [MessagePackObject(false)]
    [Obsolete("Replaced by new AnimX based curves.")]
    [Union(0, typeof(LinearTimeFloatCurve))]
    [Union(1, typeof(LinearTimeQuaternionCurve))]
    [Union(2, typeof(LinearTimeVector3Curve))]
    [Union(3, typeof(FlatTimeBoolCurve))]
    [Union(4, typeof(BezierTimeFloatCurve))]
    [Union(5, typeof(BezierTimeVector3Curve))]
    [Union(6, typeof(LinearTimeTimeCurve))]
    [Union(7, typeof(FlatTimeIntCurve))]
    public abstract class TimeCurve : CurveWithTimeDimension<Time>
    {
        /// <summary>
        /// Derived from the keys, so it is not serialized.
        /// </summary>
        [IgnoreMember]
        public abstract float duration { get; }
        [IgnoreMember]
        public abstract Time startTime { get; }
        /// <summary>
        /// Not serialized either; each concrete curve must compute it.
        /// </summary>
        [IgnoreMember]
        public abstract Time endTime { get; }

        public abstract TimeCurveKey GetOrCreateFirstKey();
        public abstract TimeCurveKey GetKeyAt(int index);
        /// <summary>
        /// Maps a key back to the position that GetKeyAt accepts.
        /// </summary>
        public abstract int GetKeyIndexFromKey(TimeCurveKey key);

        /// <summary>
        /// Returns the nearest key and reports its position through index.
        /// </summary>
        public abstract TimeCurveKey FindClosestKey(Time time, out int index);

        /// <summary>
        /// Accepts the general key type from the base class but returns a TimeCurveKey.
        /// </summary>
        public abstract TimeCurveKey GetNextKey(CurveKeyWithTimeDimension<Time> currentKey);

        public abstract TimeCurveKey GetPreviousKey(CurveKeyWithTimeDimension<Time> currentKey);

        public abstract void AddTimeCurveKey(Keys.TimeKeys.TimeCurveKey curveKey);
    }
}
