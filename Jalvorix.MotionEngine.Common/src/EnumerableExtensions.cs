/*
 * Turns any sequence into a read-only list, returning the source itself when it already implements
 * IReadOnlyList and otherwise copying it into a new list wrapped read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvorix.MotionEngine.Common
{
    /// <summary>
    /// Provides extension methods for System.Collections.Generic.IEnumerable.
    /// </summary>
    public static class EnumerableExtensions
    {
        public static IReadOnlyList<T> ToReadOnlyList<T>(this IEnumerable<T> source)
        {
            ArgumentNullException.ThrowIfNull(source);

            return source is IReadOnlyList<T> readOnlyList
                ? readOnlyList
                : source.ToList().AsReadOnly();
        }
    }
}
