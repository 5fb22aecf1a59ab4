/*
 * Tests saving and restoring through the session protection. A save made at home is restored on
 * resume. A save attempted during a raid is refused and the file left byte for byte unchanged.
 * Flipping one bit blocks the restored game, and restarting deletes the file so the next start is
 * a new story at the Awakening stage and level 1.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class SaveTests
    {
        [Fact]
        public void ProgressSavedAtHomeIsRestoredOnTheNextStart()
        {
            var world = Game.ReachHome();
            world.Security.Save();
            var saved = world.Progress;
            (int level, int kills, float strength, int xp) = (saved.Level, saved.Kills, saved.AbsorbedStrength, saved.Experience);
            Assert.True(level > 1 && kills > 0 && strength > 0f);

            // Resuming loads the file into a new world, which must be at home, not blocked, and
            // equal in level, kills, strength and experience.
            var restored = Game.Start(resume: true);
            Assert.True(restored.Opening.AtHome && !restored.Security.Blocked);
            Assert.Equal((level, kills, strength, xp), (restored.Progress.Level, restored.Progress.Kills, restored.Progress.AbsorbedStrength, restored.Progress.Experience));
        }

        [Fact]
        public void RaidSaveIsRefusedTamperedSaveBlocksAndNewStoryBeginsAnew()
        {
            var world = Game.ReachHome();
            while (world.Goddess.Visible) world.Goddess.Advance();
            Assert.True(world.Expeditions.Begin(world.Expeditions.Offers[0].Id));
            // Snapshot of the file as it stands when the raid begins, before any raid progress.
            var atHome = File.ReadAllBytes(RaidSessionProtection.SavePath);
            world.Enemies.First(e => e.Alive && !e.IsBoss).Hit(1e9f, true);
            world.Security.Save();
            Assert.False(world.Security.CanSaveNow);
            // Inside the raid, CanSaveNow is false and Save leaves the file untouched.
            Assert.Equal(atHome, File.ReadAllBytes(RaidSessionProtection.SavePath));

            // Flips the lowest bit of the middle byte, enough to fail the check on resume.
            atHome[atHome.Length / 2] ^= 1;
            File.WriteAllBytes(RaidSessionProtection.SavePath, atHome);
            world = Game.Start(resume: true);
            // A tampered save blocks the game and locks controls, keeping the hero away from home.
            Assert.True(world.Security.Blocked && world.ControlsLocked && !world.Opening.AtHome);
            Game.Frame();
            Assert.True(Game.Shows("Защита сохранения"));
            Game.Click("Начать заново");
            // Restarting deletes the save, so the next resume begins the opening anew.
            Assert.False(File.Exists(RaidSessionProtection.SavePath));
            world = Game.Start(resume: true);
            Assert.False(world.Security.Blocked || world.Opening.AtHome);
            Assert.Equal((OpeningStage.Awakening, 1), (world.Opening.Stage, world.Progress.Level));
        }
    }
}
