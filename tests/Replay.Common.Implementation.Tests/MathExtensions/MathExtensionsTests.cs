/*
 * Checks rounding to multiples of 4: 10 rounds up to 12 and down to 8, while exact multiples 12
 * and 8 stay as they are.
 */
using Xunit;
using Math = Replay.Common.Implementation.MathExtensions.MathExtensions;

namespace Replay.Common.Implementation.Tests.MathExtensions
{
    public class MathExtensionsTests
    {
        [Fact]
        public void RoundsToMultiples()
        {
            Assert.Equal(12ul, Math.CeilToMultiplierOf(10, 4));
            Assert.Equal(12ul, Math.CeilToMultiplierOf(12, 4));
            Assert.Equal(8ul, Math.FloorToMultiplierOf(10, 4));
            Assert.Equal(8ul, Math.FloorToMultiplierOf(8, 4));
        }
    }
}
