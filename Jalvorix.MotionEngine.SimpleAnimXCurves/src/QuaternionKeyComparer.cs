/*
 * Orders quaternion keys by time alone, with null before any key, so a binary search finds a key
 * by its time whatever its rotation.
 */
using System.Collections.Generic;
using Jalvorix.MotionEngine.SimpleAnimXCurves;

namespace Jalvorix.MotionEngine.SimpleAnimXCurves
{
    internal sealed class QuaternionKeyComparer : IComparer<QuaternionKey>
    {
        public static readonly QuaternionKeyComparer Instance = new QuaternionKeyComparer();

        public int Compare(QuaternionKey x, QuaternionKey y)
        {
            if (x is null && y is null) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            return x.Time.CompareTo(y.Time);
        }
    }
}
