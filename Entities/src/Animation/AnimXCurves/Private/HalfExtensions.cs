using System;

namespace Entities.Animation.AnimXCurves.Private
{
    internal static class HalfExtensions
    {
        /// <summary>
        /// Stores value in the half in place (rounded to half precision).
        /// </summary>
        public static void Set(ref this Half half, float value)
        {
            half = (Half)value;
        }
    }
}
