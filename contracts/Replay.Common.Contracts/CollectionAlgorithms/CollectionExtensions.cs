using System.Collections.Generic;

namespace Replay.Common.Contracts.CollectionAlgorithms
{
    /// <summary>
    /// Helpers for collections that lack them.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds each item to the collection, in order.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
        }
    }
}
