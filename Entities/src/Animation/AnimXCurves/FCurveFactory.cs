/*
 * Builds empty animation curves for a value type and makes resampled copies of existing curves.
 * CreateReSampledCopy sizes a new curve for the source's duration and rate through
 * CreateDefaultCurveForType. It then fills one key per sample by evaluating the source at that
 * sample's time.
 */
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using EntityMathematics;
using EntityTypes;
using NVector3 = System.Numerics.Vector3;
using NQuaternion = System.Numerics.Quaternion;
using NMatrix4x4 = System.Numerics.Matrix4x4;
using System;

namespace Entities.Animation.AnimXCurves
{
    public static class FCurveFactory
    {
        #region Default Curve

        /// <summary>
        /// The element type picks the curve class, and every other argument is passed through
        /// unchanged; any type without a branch throws ArgumentOutOfRangeException.
        /// </summary>
        public static IAnimationCurve CreateDefaultCurveForType(Type type, CurveKeyType keyType, int numberOfKeys,
            TimeLong offsetStartTime, float samplingRate, bool allocateOnlyCapacity, int resizeAlignment)
        {
            // Bool, float, Time and int values all share FloatCurve, so these four types are
            // stored in one curve kind.
            if (type == typeof(bool) || type == typeof(float) || type == typeof(Time) || type == typeof(int))
            {
                return new FloatCurve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity,
                    resizeAlignment);
            }

            if (type == typeof(NVector3))
            {
                return new Vector3Curve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity,
                    resizeAlignment);
            }

            if (type == typeof(NQuaternion))
            {
                return new QuaternionCurve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity,
                    resizeAlignment);
            }

            if (type == typeof(NMatrix4x4))
            {
                return new MatrixCurve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity,
                    resizeAlignment);
            }

            throw new ArgumentOutOfRangeException("Unable to create default curve for type '" + type.FullName + "'");
        }

        #endregion

        #region ReSampling

        /// <summary>
        /// The source itself is returned, not a new instance, when nothing would change or the
        /// duration is zero, so callers must not assume they own the result.
        /// </summary>
        public static IAnimationCurve CreateReSampledCopy(IAnimationCurve src, CurveKeyType keyType,
            float samplingRate)
        {
            // Rates that differ by less than 1e-4 count as equal, so 30 and 30.00005 do not
            // trigger resampling.
            if (src.keyType == keyType && Math.Abs(src.samplingRate - samplingRate) < 1e-4)
                return src;

            TimeLong duration = src.duration;
            TimeLong startTime = src.startTime;
            if (duration.IsZero())
                return src;

            // Rounds up and adds the key at time zero so the keys cover the whole duration: 1.01 s
            // at 30 fps gives ceil(30.3) + 1 = 32 keys. No key is placed exactly at the end unless
            // the duration times the rate is a whole number.
            var count = (int)Math.Ceiling(duration.GetSecondsDouble() * samplingRate) + 1;
            // The capacity is reserved up front with a resize alignment of 1, so the keys added
            // below fit without growing the curve.
            var curve = CreateDefaultCurveForType(src.GetValueType(), keyType, count, startTime, samplingRate, true, 1);


            // Keys are added between BeginChanges and EndChanges, so the change bracket stays open
            // only while the loop fills the curve.
            curve.BeginChanges();
            for (int i = 0; i < count; i++)
            {
                var time = startTime + new TimeLong(i, samplingRate);
                var value = src.Evaluate(time);
                curve.AddKey(time, value);
            }

            curve.EndChanges();
            return curve;
        }

        #endregion
    }
}
