using System;
using System.Collections.Generic;

namespace Replay.Common.Implementation.Utilities.CollectionAlgorithms
{
    /// <summary>
    /// Some algorithms can not be used on IReadOnlyDictionary, some methods 
    /// enhance functionality of IReadOnlyDictionary adding new capabilities to it
    /// </summary>
    public static class ReadOnlyDictionaryExtensions
    {
        /// <summary>
        /// Returns an item corresponding to the key or null or
        /// default corresponding to the type of item
        /// </summary>
        /// <typeparam name="TKey">
        /// IReadOnlyDictionary key's type.
        /// </typeparam>
        /// <typeparam name="TValue">
        /// IReadOnlyDictionary value's type.
        /// </typeparam>
        /// <param name="dictionary">
        /// Actual IReadOnlyDictionary.
        /// </param>
        /// <param name="key">
        /// Key
        /// </param>
        /// <returns>
        /// Returns an item corresponding to the key or null or
        /// default corresponding to the type of item.
        /// </returns>
        public static TValue GetValueOrDefault<TKey, TValue>(
            this IReadOnlyDictionary<TKey, TValue> dictionary,
            TKey key)
        {
            TValue result;

            // A stored value equal to default(TValue) looks the same as a missing key, so use
            // TryGetValue when that difference matters.
            if (dictionary.TryGetValue(key, out result))
            {
                return result;
            }

            // This is null for reference types and zero or an empty struct for value types.
            return default(TValue);
        }

        /// <summary>
        /// Checks is exist a key or not
        /// If key does not exist this method generates an argument exception.
        /// </summary>
        /// <typeparam name="TKey">
        /// IReadOnlyDictionary key's type.
        /// </typeparam>
        /// <typeparam name="TValue">
        /// IReadOnlyDictionary value's type.
        /// </typeparam>
        /// <param name="dictionary">
        /// The dictionary.
        /// </param>
        /// <param name="key">
        /// Key.
        /// </param>
        /// <exception cref="ArgumentException">
        /// This method generates an argument exception when key does not exist.
        /// </exception>
        public static void CheckExists<TKey, TValue>(
            this IReadOnlyDictionary<TKey, TValue> dictionary,
            TKey key)
        {
            // The indexer does the check by throwing for a missing key; the value is only touched
            // so the lookup is not a bare expression, and its string is discarded. A stored null
            // value makes the ToString call throw NullReferenceException.
            dictionary[key].ToString();
        }
    }
}
