/*
 * Checks that Between takes the first start and last end delimiter ("[x][y]" gives "x][y"), and
 * yields empty when delimiters are missing.
 */
using SmartShop.Core.HelpersNew;
using Xunit;

namespace Enterprise.Tests
{
    public class SubstringExtensionsTests
    {
        [Fact]
        public void Between_takes_first_start_and_last_end_and_empty_when_missing()
        {
            Assert.Equal("x][y", "[x][y]".Between("[", "]"));
            Assert.Equal("", "abc".Between("[", "]"));
            Assert.Equal("gid://shopify/Product", "gid://shopify/Product/12".Before("/12"));
            Assert.Equal("12", "gid://shopify/Product/12".After("/"));
        }
    }
}
