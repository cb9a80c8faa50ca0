/*
 * Provides loop-based versions of common sequence operations as extension methods for this
 * assembly. Select and Where build a full List right away rather than running lazily. The numeric
 * Max, Min and Average helpers each make one pass. Those with a Slow suffix hand off to
 * System.Linq.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Abstractions.Helper
{
    /// <summary>
    /// Internal, so these extensions are visible only inside this assembly.
    /// </summary>
    internal static class LinqExtensions
    {
        /// <summary>
        /// Runs the condition and the action one item at a time in a single pass, so the action
        /// runs before later items are tested.
        /// </summary>
        public static void    WhereAndAct <T>( this IEnumerable<T> enumerable, Func<T, bool> condition, Action<T> action ) { foreach ( var item in enumerable ) { if ( condition.Invoke(item) ) { action.Invoke(item); } } }
        /// <summary>
        /// Returns the position of the first match counted from 0, or -1 when nothing matches.
        /// </summary>
        public static int     IndexOf     <T>( this IEnumerable<T> enumerable, Func<T,bool> condition )                   { var i = 0; foreach ( var item in enumerable ) { if ( condition.Invoke( item ) ) { return i; } ++i; } return -1; }
        /// <summary>
        /// Copies the first list and then the second into a new array and keeps duplicates; two
        /// lists of 3 and 2 items give 5 items.
        /// </summary>
        public static IList<T>         Union      <T>( this IList<T> enumerable, IList<T> other )
        {
            var items = new T[enumerable.Count + other.Count];
            for (var i = 0; i < enumerable.Count; ++i)
                items[i] = enumerable[i];

            for (var j = 0; j < other.Count; ++j)
                items[enumerable.Count + j] = other[j];

            return items;
        }

        /// <summary>
        /// The selector runs for every item before this method returns, and the result is a List.
        /// </summary>
        public static IEnumerable<H> Select<T,H> ( this IEnumerable<T> enumerable, Func<T, H> selector )
        {
            var list = new List<H>();

            foreach( var item in enumerable )
            {
                list.Add( selector.Invoke( item ) );
            }

            return list;
        }
        /// <summary>
        /// The filter runs over the whole sequence at once, and the result is a List.
        /// </summary>
        public static IEnumerable<T> Where<T> ( this IEnumerable<T> enumerable, Func<T, bool> condition )
        {
            var list = new List<T>();

            foreach( var item in enumerable )
            {
                if( condition.Invoke(item) )
                {
                    list.Add( item );
                }
            }
            return list;
        }

        /// <summary>
        /// Use this if it's a small dataset, otherwise use linq method
        /// </summary>
        public static IEnumerable<T> DistinctSlow<T> ( this IEnumerable<T> enumerable ) { return enumerable.Distinct<T>( ); }
        /// <summary>
        /// Use this if it's a small dataset, otherwise use linq method
        /// </summary>
        public static H MaxSlow<T,H>   ( this IEnumerable<T> enumerable, Func<T, H> selector ) { return enumerable.Max( selector ); }

        public static void ForeachAct<T>  ( this IEnumerable<T> enumerable, Action<T> action ) { foreach ( var item in enumerable ) { action.Invoke( item ); } }

        /// <summary>
        /// Both Sum overloads start at zero, so an empty sequence sums to 0.
        /// </summary>
        public static long Sum<T> (this IEnumerable<T> enumerable, Func<T, long> selector ) { var total = 0L; foreach ( var item in enumerable ) { total += selector.Invoke( item ); } return total; }
        public static float Sum<T> (this IEnumerable<T> enumerable, Func<T, float> selector ) { var total = 0f; foreach ( var item in enumerable ) { total += selector.Invoke( item ); } return total; }
        public static long Max<T> (this IEnumerable<T> enumerable, Func<T, long> selector )
        {
            // Starting at 0 means that when every value is negative, or the sequence is empty, the
            // result is 0.
            var newMax = 0L;
            foreach ( var item in enumerable )
            {
                var value = selector.Invoke(item);
                if (value > newMax)
                    newMax = value;
            }
            return newMax;
        }
        public static float Max<T> (this IEnumerable<T> enumerable, Func<T, float> selector )
        {
            // Starting at 0f means that when every value is negative, or the sequence is empty,
            // the result is 0.
            var newMax = 0f;
            foreach ( var item in enumerable )
            {
                var value = selector.Invoke( item );
                if ( value > newMax )
                    newMax = value;
            }
            return newMax;
        }
        public static long     Average<T>(this IEnumerable<T> enumerable, Func<T, long> selector )
        {
            var total = 0L;
            var count = 0;
            foreach ( var item in enumerable )
            {
                total += selector.Invoke( item );
                count++;
            }
            // Integer division truncates, so values 1 and 2 give 1; with no items the count is 0
            // and long division throws DivideByZeroException.
            return total / count;
        }
        public static long Min<T> ( this IEnumerable<T> enumerable, Func<T, long> selector )
        {
            // An empty sequence returns long.MaxValue.
            var newMin = long.MaxValue;
            foreach ( var item in enumerable )
            {
                var value = selector.Invoke(item);
                if (value < newMin)
                    newMin = value;
            }
            return newMin;
        }
        public static float Min<T> ( this IEnumerable<T> enumerable, Func<T, float> selector )
        {
            // An empty sequence returns float.MaxValue.
            var newMin = float.MaxValue;
            foreach ( var item in enumerable )
            {
                var value = selector.Invoke( item );
                if ( value < newMin )
                    newMin = value;
            }
            return newMin;
        }
        public static T FirstOrDefault<T>(this IEnumerable<T> enumerable, Func<T, bool> condition)
        {
            foreach (var item in enumerable)
                if (condition.Invoke(item))
                    return item;

            return default(T);
        }
        /// <summary>
        /// Returns the first item yielded, or default(T) when the sequence is empty.
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable<T> enumerable)
        {
            foreach (var item in enumerable)
                return item;


            return default(T);
        }
        public static int Count<T>(this IEnumerable<T> enumerable, Func<T, bool> condition)
        {
            var count = 0;

            foreach (var item in enumerable)
                if (condition.Invoke(item))
                    count++;

            return count;
        }
        /// <summary>
        /// Always enumerates the whole sequence, even when it is a collection that already knows
        /// its count.
        /// </summary>
        public static int Count<T>(this IEnumerable<T> enumerable)
        {
            var count = 0;

            foreach (var item in enumerable)
                count++;

            return count;
        }
        /// <summary>
        /// Compares with object.Equals, so two nulls match and value types are boxed.
        /// </summary>
        public static bool Contains<T>(this IEnumerable<T> enumerable, T item) { foreach ( var i in enumerable ) { if ( object.Equals( i, item ) ) { return true; } } return false; }
        
        /// <summary>
        /// Use this if it's a small dataset, otherwise use linq method
        /// </summary>
        public static IEnumerable<T> OrderBySlow<T, H>(this IEnumerable<T> enumerable, Func<T, H> selector) { return enumerable.OrderBy(selector); }
        /// <summary>
        /// Builds a new List from the sequence, so later changes to the list do not affect the
        /// source.
        /// </summary>
        public static List<T> ToList<T>(this IEnumerable<T> enumerable) { return new List<T>(enumerable); }
        public static List<T> ToListSlow<T>(this IEnumerable<T> enumerable) { return enumerable.ToList(); }
        public static T[] ToArraySlow<T>(this IEnumerable<T> enumerable) { return enumerable.ToArray(); }
        public static T First<T>(this IEnumerable<T> enumerable)
        {
            foreach (var item in enumerable) return item;
            // An empty sequence throws a plain Exception, not InvalidOperationException.
            throw new Exception("First requires at least one item");
        }
        /// <summary>
        /// Returns true for an empty sequence and stops at the first item that fails the condition.
        /// </summary>
        public static bool All<T>(this IEnumerable<T> enumerable, Func<T, bool> condition) { foreach (var item in enumerable) { if (!condition.Invoke(item)) return false; } return true; }
        /// <summary>
        /// Returns false for an empty sequence and stops at the first item that meets the
        /// condition.
        /// </summary>
        public static bool Any<T>(this IEnumerable<T> enumerable, Func<T, bool> condition) { foreach (var item in enumerable) { if ( condition.Invoke(item)) return true; } return false; }
        /// <summary>
        /// Reads index Count - 1 without checking, so an empty list produces whatever error its
        /// indexer raises.
        /// </summary>
        public static T Last<T>( this IReadOnlyList<T> enumerable ) { return enumerable[ enumerable.Count - 1 ]; }
        public static T LastOrDefault<T>( this IReadOnlyList<T> enumerable ) { if ( enumerable.Count > 0 ) { return enumerable.Last(); } return default; }
        public static char LastChar(this string enumerable) { return enumerable.Last(); }
        /// <summary>
        /// Use this if it's a small dataset, otherwise use linq method
        /// </summary>
        public static IEnumerable<T> ReverseSlow<T>(this IEnumerable<T> enumerable) { return enumerable.Reverse(); }
        /// <summary>
        /// Yields the numbers 0 to size - 1 lazily; a size of zero or less yields nothing.
        /// </summary>
        public static IEnumerable<int> For( int size ) { for ( var i = 0; i < size; ++i ) yield return i; }
    }
}
