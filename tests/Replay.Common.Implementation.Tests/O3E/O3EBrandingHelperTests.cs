/*
 * Checks that MakeO3ENameBranded replaces both occurrences of the product-name placeholder with
 * O3E and returns text without a placeholder unchanged.
 */
using Replay.Common.Implementation.O3E;
using Xunit;

namespace Replay.Common.Implementation.Tests.O3E
{
    public class O3EBrandingHelperTests
    {
        [Fact]
        public void ReplacesThePlaceholderWithTheBrandedName()
        {
            Assert.Equal("O3E found O3E.", "{O3E_PRODUCT_NAME} found {O3E_PRODUCT_NAME}.".MakeO3ENameBranded());
            Assert.Equal("No placeholder", "No placeholder".MakeO3ENameBranded());
        }
    }
}
