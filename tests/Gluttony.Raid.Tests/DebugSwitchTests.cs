/*
 * Runs the player's debug switches end to end. One runs the raid smoke test in a separate process,
 * and one relaunches on a saved home state to check the cinematic reload.
 */
using System.IO;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class DebugSwitchTests
    {
        [Fact]
        public void RaidSmokeTestRunsItsChecksToAllPassAndQuitsWithZero()
        {
            // Gets empty input, so the switch alone must drive the checks and exit.
            var (code, output) = Game.Player("", "-raid-smoke-test");
            Assert.Contains("RAID_RUNTIME_ALL_PASS", output);
            Assert.DoesNotContain("RAID_RUNTIME_FAIL", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void CinematicRelaunchCheckPassesWithTheIntroSeenAndSavedAtHome()
        {
            var world = Game.ReachHome();
            world.Security.Save();
            Directory.CreateDirectory("Artifacts");
            // Reuses the test's data folder so the relaunched player loads the save just written.
            var (code, output) = Game.Player(Game.DataDir, "wait 4\nclick Продолжить игру\n", new[] { "-cinematic-check-reload" });
            Assert.Contains("CINEMATIC_RUNTIME_PASS phase=2", output);
            Assert.Equal(0, code);
        }
    }
}
