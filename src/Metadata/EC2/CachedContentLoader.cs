namespace Replay.Common.Implementation.Metadata.EC2
{
    using System;
    using System.Runtime.Caching;

// Suppress missing XML comment warnings
#pragma warning disable 1591
    /// <summary>
    /// <para>
    /// Implements a simple <see href="http://en.wikipedia.org/wiki/Cache_(computing)">caching decorator</see>
    /// around <see cref="IContentLoader"/> that uses a sliding window timeout to cache the results of lookups and
    /// detect the fact that the current host is not an EC2 instance. The caching decorator by means of the sliding windows timeout also
    /// provides a reasonable degree of consistency - albeit weak consistency.
    /// </para>
    /// <para>
    /// Note that this implementation does not provide cache elimination past the sliding window timeout.
    /// </para>
    /// </summary>
    public sealed class CachedContentLoader : IContentLoader, IDisposable
    {
        /// <summary>
        /// The sliding expiration starts here and doubles after each failed TryConnect: 2, 4, 8,
        /// 16, 32 minutes.
        /// </summary>
        private static readonly TimeSpan MinimumExpiration = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Doubling stops once the expiration reaches this value, so it never grows past 32
        /// minutes.
        /// </summary>
        private static readonly TimeSpan MaximumExpiration = TimeSpan.FromMinutes(32);

        private readonly IContentLoader _realLoader;

        /// <summary>
        /// One policy is shared by every entry. A back-off changes the expiration for all entries
        /// added afterwards, and nothing here resets it after a success.
        /// </summary>
        private readonly CacheItemPolicy _cacheItemPolicy = new CacheItemPolicy { SlidingExpiration = MinimumExpiration };

        private MemoryCache _cache = new MemoryCache(typeof(CachedContentLoader).FullName);

        private static readonly object _nullSentinel = new object(); // Needed because the cache neither caches nulls, nor returns null for hits
        
        public CachedContentLoader(IContentLoader realLoader)
        {
            if (realLoader == null)
            {
                throw new ArgumentNullException("realLoader");
            }

            _realLoader = realLoader;
        }

        public CachedContentLoader()
            : this(new ContentLoader())
        {
        }

        /// <summary>
        /// The current expiration timeout. Exposed mostly for testing; do not rely on this property being stable.
        /// </summary>
        public TimeSpan CurrentSlidingExpiration => _cacheItemPolicy.SlidingExpiration;

        public void TryConnect(Uri uri, TimeSpan timeout)
        {
            // Only the URI path forms the key, so URIs that differ only in host or query share one
            // entry.
            var key = uri.AbsolutePath;

            var cacheItem = _cache.GetCacheItem(key);

            if (null == cacheItem)
            {
                // Replacing the cache on a miss also drops every cached LoadString and LoadBlob
                // result, so those are fetched again after each connection check.
                _cache.Dispose(); // No-op on first call
                _cache = new MemoryCache(typeof(CachedContentLoader).FullName); // Ensure a clean start

                try
                {
                    _realLoader.TryConnect(uri, timeout);

                    _cache.Add(key, uri, _cacheItemPolicy); // If the loader succeeds, cache that value
                }
                catch (Exception e)
                {
                    _cache.Add(key, e, _cacheItemPolicy); // If the loader fails, cache the failure

                    // Only connection failures lengthen the expiration. Load failures are cached
                    // at the current expiration without changing it.
                    BackOffPolicy();

                    throw;
                }
            }
            else
            {
                var e = cacheItem.Value as Exception;

                if (null != e)
                {
                    // The same exception instance is rethrown to every caller until its entry
                    // expires.
                    throw e;
                }
            }
        }

        public string LoadString(Uri uri)
        {
            var key = "LoadString:" + uri.AbsolutePath;

            var cacheItem = _cache.GetCacheItem(key);

            if (null == cacheItem)
            {
                try
                {
                    var contents = _realLoader.LoadString(uri);

                    // A null result is cached as the sentinel and mapped back to null on a hit.
                    _cache.Add(key, contents ?? _nullSentinel, _cacheItemPolicy);

                    return contents;
                }
                catch (Exception e)
                {
                    _cache.Add(key, e, _cacheItemPolicy); // Cache the failure

                    throw;
                }
            }
            else
            {
                var e = cacheItem.Value as Exception;

                if (null != e)
                {
                    throw e;
                }

                return _nullSentinel == cacheItem.Value ? null : (string)cacheItem.Value;
            }
        }

        public byte[] LoadBlob(Uri uri)
        {
            var key = "LoadBlob:" + uri.AbsolutePath;

            var cacheItem = _cache.GetCacheItem(key);

            if (null == cacheItem)
            {
                try
                {
                    var blob = _realLoader.LoadBlob(uri);

                    _cache.Add(key, blob ?? _nullSentinel, _cacheItemPolicy);

                    // Callers get a copy, so changing the returned array cannot alter the cached
                    // bytes.
                    return null == blob ? null : (byte[])blob.Clone();
                }
                catch (Exception e)
                {
                    _cache.Add(key, e, _cacheItemPolicy); // Cache the failure

                    throw;
                }
            }
            else
            {
                var e = cacheItem.Value as Exception;

                if (null != e)
                {
                    throw e;
                }

                return _nullSentinel == cacheItem.Value ? null : (byte[])(((byte[])cacheItem.Value).Clone());
            }
        }

        public void Dispose()
        {
            _cache.Dispose();
        }

        private void BackOffPolicy()
        {
            var currentExpiration = _cacheItemPolicy.SlidingExpiration;

            //
            // Use an exponential back off for retry attempts
            //
            if (currentExpiration < MaximumExpiration)
            {
                _cacheItemPolicy.SlidingExpiration = currentExpiration.Add(currentExpiration);
            }
        }
    }
}
