using System.Threading.Tasks;
using Replay.Common.Implementation.Threading;
using Xunit;

namespace Replay.Common.Implementation.Tests.Threading
{
    public class UseCountEventTests
    {
        [Fact]
        public async Task HandleIsSetOnlyWhileNobodyUsesIt()
        {
            using (var useCount = new UseCountEvent())
            {
                Assert.True(useCount.Handle.WaitOne(0));

                var first = useCount.Use();
                var second = useCount.Use();
                Assert.False(useCount.Handle.WaitOne(0));

                // Releasing one token twice counts once, so the other user still holds the event.
                first.Dispose();
                first.Dispose();
                Assert.False(useCount.Handle.WaitOne(0));

                // A waiter on another thread wakes when the last user leaves.
                var waiter = Task.Run(() => useCount.Handle.WaitOne(5000));
                second.Dispose();
                Assert.True(await waiter);

                using (useCount.Use())
                {
                    Assert.False(useCount.Handle.WaitOne(0));
                }

                Assert.True(useCount.Handle.WaitOne(0));
            }
        }
    }
}
