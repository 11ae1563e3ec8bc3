/*
 * Tests the cache policies from PolicyFactory that reload a MemoryCache entry on a timer. One
 * policy's loader counts its calls, so the cached value shows how many refreshes ran. The other's
 * loader always throws, which shows the last good value is kept and the error is reported through
 * the result callback. Each test polls until the refresh has happened, or for up to 20 seconds.
 */
using System;
using System.Diagnostics;
using System.Runtime.Caching;
using System.Threading;
using Replay.Common.Implementation.Cache;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cache
{
    public class PolicyFactoryTests
    {
        /// <summary>
        /// Polls every 20 ms for up to 20 seconds and returns either way; the asserts after it
        /// decide the result.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(20);
        }

        [Fact]
        public void RefreshesTheEntryOnEachPeriod()
        {
            int loads = 0;
            Tuple<int, int> compared = null;
            using (var cache = new MemoryCache("refresh"))
            {
                // The loader returns the next count on each 100 ms period, and the comparer
                // records each old value with the new value that replaces it.
                var policy = new PolicyFactory().Create(() => Interlocked.Increment(ref loads), TimeSpan.FromMilliseconds(100),
                    new MonitorFactory(), (oldValue, newValue) => compared = Tuple.Create(oldValue, newValue));
                cache.Set("key", 0, policy);

                WaitFor(() => (int)cache.Get("key") >= 3);
                var value = (int)cache.Get("key");
                Assert.True(value >= 3);
                Assert.NotNull(compared);
                // Each refresh stores one more than the last, so the new value passed to the
                // comparer is always the old plus one.
                Assert.Equal(compared.Item1 + 1, compared.Item2);
            }
        }

        [Fact]
        public void KeepsTheOldValueWhenTheRefreshThrows()
        {
            int calls = 0;
            Exception reported = null;
            int successes = 0;
            using (var cache = new MemoryCache("failing"))
            {
                // This overload takes the period as a function. It passes null for the comparer
                // and adds a callback that gets null after a good refresh and the exception after
                // a failed one.
                var policy = new PolicyFactory().Create<string>(
                    () => { Interlocked.Increment(ref calls); throw new InvalidOperationException("down"); },
                    () => TimeSpan.FromMilliseconds(100), new MonitorFactory(), null,
                    ex => { if (ex == null) successes++; else reported = ex; });
                cache.Set("key", "last good", policy);

                WaitFor(() => calls >= 2);
                Assert.True(calls >= 2);
                // After at least two failed reloads the entry still holds the value it was set
                // with.
                Assert.Equal("last good", cache.Get("key"));
                Assert.IsType<InvalidOperationException>(reported);
                // No refresh ever succeeded, so the callback never got null.
                Assert.Equal(0, successes);
            }
        }
    }
}
