/*
 * Lists the curve-filter types on offer, yielding them in array order each time it is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// Enumerate the base animation filters
    /// </summary>
    public class FCurveFilterEnumerator : IEnumerable<Type>
    {
        /// <summary>
        /// Each type listed here appears in every enumeration.
        /// </summary>
        readonly Type[] items = new[]
        {
            typeof(ButterworthFCurveFilter),
            typeof(SmoothFCurveFilter),
        };

        public IEnumerator<Type> GetEnumerator()
        {
            foreach (var e in items)
            {
                yield return e;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
