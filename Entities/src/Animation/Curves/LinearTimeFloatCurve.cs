/*
 * A linear curve of float values over Time. It gives LinearTimeCurve its key creation and
 * interpolation, plus helpers for a constant-one curve and bulk key import.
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
    public class LinearTimeFloatCurve : LinearTimeCurve<TimeFloatKey, float>
    {
        protected override TimeFloatKey CreateKey(Time time, float value)
        {
            return new TimeFloatKey(time, value);
        }

        protected override float KeyInterpolation(float amount, TimeFloatKey from, TimeFloatKey to)
        {
            return Mathf.Lerp(from.value, to.value, amount);
        }

        public static LinearTimeFloatCurve One()
        {
            var curve = new LinearTimeFloatCurve();

            var key = new TimeFloatKey(Time.zero, 1);
            curve.AddKey(key);

            return curve;
        }

        /// <summary>
        /// Adds length keys; key i sits at time times[i] * timeScale with value values[i] *
        /// valueScale. For example, times[i] = 500 and timeScale = 0.01 give time 5, and values[i]
        /// = 2 with valueScale = 3 gives 6. length must not exceed either array's length.
        /// </summary>
        public void AddKeys(int length, float timeScale, ref long[] times, float valueScale, ref float[] values)
        {
            for (int index = 0; index < length; index++)
            {
                var key = CreateKey((Time) (times[index] * timeScale), (valueScale * values[index]));
                AddKey(key);
            }
        }
    }
}
