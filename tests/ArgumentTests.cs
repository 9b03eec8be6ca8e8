/*
 * Checks that an unknown option and --interval-minutes values of 0, 1441 or a non-number each make
 * Main return exit code 2.
 */
using Xunit;

namespace TorneVik.NativeAgent.Tests
{
    public class ArgumentTests
    {
        [Fact]
        public void BadArgumentsExitWithTwo()
        {
            Assert.Equal(2, new Agent().Run("--unknown"));
            Assert.Equal(2, new Agent().Run("--once", "--interval-minutes", "0"));
            Assert.Equal(2, new Agent().Run("--once", "--interval-minutes", "1441"));
            Assert.Equal(2, new Agent().Run("--once", "--interval-minutes", "five"));
        }
    }
}
