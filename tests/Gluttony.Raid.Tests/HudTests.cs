/*
 * Tests the HUD. The first test covers the on-screen strike button, the reward feed after a kill,
 * and the map toggle that stops movement. The second test drives RaidRewardFeed directly with
 * explicit timestamps.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class HudTests
    {
        [Fact]
        public void StrikeButtonKillsRewardFeedFadesAndFullMapBlocksMovement()
        {
            var world = Game.Start(); Game.Boot(world);
            Assert.True(Game.Shows("Уровень 1"));
            // E beside the club picks it up so the hero can strike.
            world.TeleportHero(world.Opening.ClubPosition + Vector3.back); Game.Press(KeyCode.E);
            var hud = world.GetComponent<RaidHud>();
            var enemy = world.Enemies.First(e => !e.IsBoss && e.Alive && e.Available);
            // Every other enemy is disabled so that only the target can act or be hit.
            foreach (var other in world.Enemies) other.enabled = other == enemy;
            enemy.transform.position = world.Hero.position + Vector3.forward * 2f;
            // Up to 40 taps, 0.2 s apart, must kill the target.
            for (int tap = 0; tap < 40 && enemy.Alive; tap++) { Game.Click("Удар"); Game.Run(.2f); }
            Assert.False(enemy.Alive);
            // Messages takes the current time; one kill yields one line, and that line is gone 2.1
            // s later.
            Assert.Single(hud.Rewards.Messages(Time.unscaledTime));
            Assert.True(Game.Shows("+1 опыт"));
            Game.Run(2.1f);
            Assert.Empty(hud.Rewards.Messages(Time.unscaledTime));

            // The first click on the map leaves it collapsed; the second expands it.
            Game.Click("Карта"); Assert.False(world.MapExpanded);
            Game.Click("Карта"); Assert.True(world.MapExpanded);
            var before = world.Hero.position;
            // Holding W for half a second with the full map open must move the hero less than
            // 0.01.
            UnityHost.KeyDown(KeyCode.W); Game.Run(.5f); UnityHost.KeyUp(KeyCode.W);
            Assert.True(Vector3.Distance(before, world.Hero.position) < .01f);
            // Escape closes the map without pausing the game.
            Game.Press(KeyCode.Escape);
            Assert.False(world.MapExpanded);
            Assert.False(world.Paused);
        }

        [Fact]
        public void RewardFeedKeepsTheThreeNewestLinesForTwoSeconds()
        {
            var feed = new RaidRewardFeed();
            // Four lines at t=0 keep only the newest three.
            foreach (var text in new[] { "a", "b", "c", "d" }) feed.Add(text, 0f);
            Assert.Equal(new[] { "b", "c", "d" }, feed.Messages(1f).Select(m => m.Text));
            // Empty text is not added.
            feed.Add("", 1f);
            Assert.Equal(3, feed.Messages(1f).Length);
            feed.Add("e", 1.5f);
            // At t=2 the t=0 lines are exactly 2 s old and are gone, while "e" (age 0.5) remains;
            // at t=3.5 it is also 2 s old and gone, so a line shows only while its age is under 2
            // s.
            Assert.Equal(new[] { "e" }, feed.Messages(2f).Select(m => m.Text));
            Assert.Empty(feed.Messages(3.5f));
        }
    }
}
