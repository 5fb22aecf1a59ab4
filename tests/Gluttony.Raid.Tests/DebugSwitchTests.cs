using Xunit;

namespace Gluttony.Raid.Tests
{
    public class DebugSwitchTests
    {
        [Fact]
        public void RaidSmokeTestRunsItsChecksToAllPassAndQuitsWithZero()
        {
            var (code, output) = Game.Player("", "-raid-smoke-test");
            Assert.Contains("RAID_RUNTIME_ALL_PASS", output);
            Assert.DoesNotContain("RAID_RUNTIME_FAIL", output);
            Assert.Equal(0, code);
        }
    }
}
