using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Utilities
{
   /// <summary>
   /// Class for a basic caching controller. <para />
   /// It works by having a pool of items within memory and only reading the pool to get the item at the first reading.
   /// </summary>
   public class CachingReader<TKey, TValue>
   {
      private readonly ICollection<TValue> _pool;
      private readonly ConcurrentDictionary<TKey, TValue> _cache = new ConcurrentDictionary<TKey, TValue>();

      private readonly IEqualityComparer<TKey> _keyComparer;
      private readonly IEqualityComparer<TValue> _objectComparer;
      private readonly Func<TValue, TKey> _selector;

      /// <summary>
      /// Initializes a new instance of the <see cref="CachingReader{TKey,TValue}" /> class.
      /// </summary>
      /// <param name="pool">The pool.</param>
      /// <param name="selector">The selector for the key.</param>
      /// <param name="keyComparer">Key comparer</param>
      /// <param name="objectComparer">value object comparer</param>
      public CachingReader(ICollection<TValue> pool, Func<TValue, TKey> selector, IEqualityComparer<TKey> keyComparer = null, IEqualityComparer<TValue> objectComparer = null)
      {
         _pool = pool;
         _selector = selector;
         _keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
         _objectComparer = objectComparer ?? EqualityComparer<TValue>.Default;
      }

      /// <summary>
      /// Returns the object by this key.<para />
      /// The key is the one produced by the selector that was defined in the ctor
      /// </summary>
      public TValue GetBy(TKey key)
      {
         TValue temp;

         // Cache hits never read the pool, so later pool changes for that key stay unseen until
         // RemoveBy or Clear.
         if (_cache.TryGetValue(key, out temp))
            return temp;

         // Linear scan of the pool. When several items select the same key, the first in
         // enumeration order wins.
         var value = _pool.FirstOrDefault(obj1 => _keyComparer.Equals(_selector(obj1), key));

         // Only a non-default match is cached. A key absent from the pool is searched again on
         // every call and is picked up once the pool holds it.
         if (!_objectComparer.Equals(value, default(TValue)))
            temp = _cache.GetOrAdd(key, value);
         else
            temp = value;

         return temp;
      }

      /// <summary>
      /// Removes the item by key.
      /// </summary>
      /// <param name="key">The key to remove</param>
      /// <returns></returns>
      public bool RemoveBy(TKey key)
      {
         TValue temp;
         // Affects only the cache and leaves the pool untouched, so the next GetBy reloads the
         // item.
         return _cache.TryRemove(key, out temp);
      }


      /// <summary>
      /// Clears the cache
      /// </summary>
      public void Clear()
      {
         _cache.Clear();
      }
   }
}
