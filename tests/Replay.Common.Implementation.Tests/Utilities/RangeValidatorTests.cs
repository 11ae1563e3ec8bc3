/*
 * Checks the range, lower-bound and set-membership validators and the exact messages they throw.
 */
using System;
using Replay.Common.Implementation.Utilities;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    public class RangeValidatorTests
    {
        [Fact]
        public void ChecksArgumentsWithLocalizedMessages()
        {
            // Both bounds are inclusive: 1 and 10 pass, 0 and 11 fail.
            RangeValidator.CheckInRange(1, 1, 10, "Port");
            RangeValidator.CheckInRange(10, 1, 10, "Port");
            var range = Assert.Throws<ArgumentException>(() => RangeValidator.CheckInRange(11, 1, 10, "Port"));
            Assert.Equal("Value '11' of Port must be in the range from 1 to 10.", range.Message);
            Assert.Throws<ArgumentException>(() => RangeValidator.CheckInRange(0, 1, 10, "Port"));

            // A value equal to the limit passes; only smaller values fail.
            RangeValidator.CheckMoreThen(5, 5, "Size");
            var more = Assert.Throws<ArgumentException>(() => RangeValidator.CheckMoreThen(4, 5, "Size"));
            Assert.Equal("Value '4' of Size must not be less than 5.", more.Message);

            RangeValidator.CheckElementOfSet("b", new[] { "a", "b" }, "Mode");
            var set = Assert.Throws<ArgumentException>(() => RangeValidator.CheckElementOfSet("c", new[] { "a", "b" }, "Mode"));
            // The allowed values are listed in order, joined by " ; ".
            Assert.Equal("Value 'c' of Mode must be one of the following: a ; b.", set.Message);
        }
    }
}
