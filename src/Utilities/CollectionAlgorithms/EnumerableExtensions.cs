using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Utilities.CollectionAlgorithms
{
    /// <summary>
    /// Algorithms over any sequence.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on each item in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// True for null and for a sequence (a string included) with no element.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>
        /// The sum of the values, unchecked as the caller's own additions are.
        /// </summary>
        public static ulong Sum(this IEnumerable<ulong> source)
        {
            ulong sum = 0;
            foreach (var value in source)
            {
                sum += value;
            }

            return sum;
        }
    }
}
