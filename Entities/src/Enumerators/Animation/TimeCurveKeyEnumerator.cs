/*
 * Presents a time curve's keys as a sequence, reading them by index from 0 up to keyCount minus
 * one.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Animation.Curves;
using Entities.Animation.Keys.TimeKeys;

namespace Entities.Enumerators.Animation
{
    public class TimeCurveKeyEnumerator : IEnumerable<TimeCurveKey>
    {
        protected readonly TimeCurve curve;

        public TimeCurveKeyEnumerator(TimeCurve curve) => this.curve = curve;

        public IEnumerator<TimeCurveKey> GetEnumerator()
        {
            // A null curve gives an empty sequence rather than an exception; keyCount is read
            // again on every loop step.
            if (curve != null)
            {
                for (int i = 0; i < curve.keyCount; i++)
                    yield return curve.GetKeyAt(i);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
