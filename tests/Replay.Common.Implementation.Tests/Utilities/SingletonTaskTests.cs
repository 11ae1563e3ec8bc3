/*
 * Checks that concurrent Execute calls on one SingletonTask share a single run of the work, and
 * that failures reach the caller as thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class SingletonTaskTests
    {
        [Fact]
        public async Task ConcurrentCallersShareOneRun()
        {
            var singleton = new SingletonTask<int>();
            var runs = 0;
            using (var started = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // runs counts how often the work executes; started signals that it is under way,
                // and release holds it until the test lets it finish.
                Func<int> work = () =>
                {
                    Interlocked.Increment(ref runs);
                    started.Set();
                    release.Wait();
                    return 42;
                };
                var first = Task.Run(() => singleton.Execute(work, CancellationToken.None));
                // Waiting for started makes sure the second call arrives while the first run is
                // still blocked.
                started.Wait();

                // A second caller waits on the running computation instead of starting its own;
                // its cancellation ends only its own wait.
                using (var cancel = new CancellationTokenSource(200))
                    Assert.ThrowsAny<OperationCanceledException>(() => singleton.Execute(work, cancel.Token));
                Assert.Equal(1, runs);

                release.Set();
                // After release the first caller gets 42 and the count is still 1, so the canceled
                // wait started no work of its own.
                Assert.Equal(42, await first);
                Assert.Equal(1, runs);
            }
        }

        [Fact]
        public void FailuresReachTheCallerUnwrapped()
        {
            var failing = new SingletonTask<int>();
            // The exception type is matched exactly, so it is not wrapped in an
            // AggregateException.
            Assert.Throws<FormatException>(() => failing.Execute(() => throw new FormatException(), CancellationToken.None));

            var recursive = new SingletonTask<int>();
            // Calling Execute again from inside its own work fails with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() =>
                recursive.Execute(() => recursive.Execute(() => 1, CancellationToken.None), CancellationToken.None));
        }
    }
}
