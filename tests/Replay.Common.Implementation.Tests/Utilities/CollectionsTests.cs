/*
 * Checks three collection helpers on small hand-made inputs: a queue with a fixed capacity, a
 * per-key caching lookup over a list that changes, and two read-only dictionary extensions.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class CollectionsTests
    {
        [Fact]
        public void FixedSizeQueueDropsTheOldest()
        {
            // Capacity 3 with four items enqueued: 1 is pushed out when 4 arrives, leaving 2, 3, 4
            // in arrival order, so Dequeue then takes 2 and Peek sees 3.
            var queue = new FixedSizeQueue<int>(3);
            for (int i = 1; i <= 4; i++)
                queue.Enqueue(i);
            Assert.Equal(3, queue.Count);
            Assert.Equal(new[] { 2, 3, 4 }, queue.ToArray());
            Assert.Equal(2, queue.Dequeue());
            Assert.Equal(3, queue.Peek());
        }

        [Fact]
        public void CachingReaderReadsThePoolOncePerKey()
        {
            var pool = new List<string> { "alpha", "beta" };
            // The key of each string is its first character, so 'a' finds "alpha" and 'g' finds
            // nothing yet.
            var reader = new CachingReader<char, string>(pool, s => s[0]);
            Assert.Equal("alpha", reader.GetBy('a'));
            Assert.Null(reader.GetBy('g'));

            pool[0] = "apple";
            pool.Add("gamma");
            // A cached key keeps its first value; a key that was missing is looked up again.
            Assert.Equal("alpha", reader.GetBy('a'));
            Assert.Equal("gamma", reader.GetBy('g'));
            // RemoveBy drops the cached entry, so the next lookup reads the list again and sees
            // the replaced "apple".
            Assert.True(reader.RemoveBy('a'));
            Assert.Equal("apple", reader.GetBy('a'));
        }

        [Fact]
        public void ReadOnlyDictionaryLookups()
        {
            IReadOnlyDictionary<string, int> dictionary = new Dictionary<string, int> { { "one", 1 } };
            Assert.Equal(1, dictionary.GetValueOrDefault("one"));
            // A missing key gives the value type's default, 0 here, instead of throwing.
            Assert.Equal(0, dictionary.GetValueOrDefault("two"));
            dictionary.CheckExists("one");
            Assert.Throws<KeyNotFoundException>(() => dictionary.CheckExists("two"));
        }
    }
}
