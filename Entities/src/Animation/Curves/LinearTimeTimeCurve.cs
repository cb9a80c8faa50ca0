/*
 * A linear curve whose values are themselves Time, with a factory for a constant-one curve.
 */
using System;
using Entities.Animation.Curves.LinearCurves;
using Entities.Animation.Keys.TimeKeys;
using EntityMathematics;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves
{
    [MessagePackObject(false)]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class LinearTimeTimeCurve : LinearTimeCurve<TimeTimeKey, Time>
    {
        protected override TimeTimeKey CreateKey(Time time, Time value)
        {
            return new TimeTimeKey(time, value);
        }

        /// <summary>
        /// Interpolates in seconds. Both key values go through GetSeconds, are blended by amount
        /// with Mathf.Lerp and are wrapped back into a new Time.
        /// </summary>
        protected override Time KeyInterpolation(float amount, TimeTimeKey @from, TimeTimeKey to)
        {
            return new Time(Mathf.Lerp(from.value.GetSeconds(), to.value.GetSeconds(), amount));
        }

        /// <summary>
        /// Single-key curve that maps time zero to a value of one.
        /// </summary>
        public static LinearTimeTimeCurve One()
        {
            var curve = new LinearTimeTimeCurve();

            var key = new TimeTimeKey(Time.zero, (Time) 1f);
            curve.AddKey(key);

            return curve;
        }
    }
}
