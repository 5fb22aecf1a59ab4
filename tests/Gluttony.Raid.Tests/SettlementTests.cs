using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class SettlementTests
    {
        /// <summary>Wins the first offered raid as the game's village check does: enemies still, boss struck down, chest claimed.</summary>
        static void WinRaid(RaidPrototype world)
        {
            Assert.True(world.Expeditions.Begin(world.Expeditions.Offers[0].Id));
            foreach (var enemy in world.Enemies) enemy.enabled = false;
            world.Boss.Hit(1e8f, world.Expeditions.Current.Talent != RaidTalent.MagicWard);
            if (world.Inventory.CacheCount > 0) { world.TeleportHero(world.Inventory.FirstCachePosition.Value + Vector3.back); Assert.True(world.Inventory.CollectNearby() && world.Inventory.ClaimLoot()); }
            Assert.True(world.Opening.AtHome);
        }

        /// <summary>Home after the opening with the goddess heard and the elf rescued from a level 7 raid: the first resident.</summary>
        static RaidPrototype HomeWithElf()
        {
            var world = Game.ReachHomeAfterGoddess();
            world.Progress.Absorb(world.Progress.ExperienceToLevel(7), 0, 0f, 0, 0);
            Assert.True(world.Expeditions.Begin(world.Expeditions.Offers[0].Id));
            foreach (var enemy in world.Enemies) enemy.enabled = false;
            world.Boss.Hit(1e8f, false);
            for (int i = 0; i < 5 && world.ElfRescue.Visible; i++) Game.Press(KeyCode.Return);
            Assert.True(world.Opening.AtHome && world.Progress.VillagePopulation == 1);
            return world;
        }

        /// <summary>Taps the ground cell (x, z) once the straight-down placement camera shows the grid, as a player's click would.</summary>
        static void TapCell(RaidPrototype world, int x, int z)
        {
            var village = world.Settlement; Game.Frame();
            Vector3 cell = village.Position(x, z) + new Vector3(-.5f, -.04f, -.5f) * RaidSettlement.CellSize, d = cell - world.View.transform.position;
            float tanHalf = (float)System.Math.Tan(world.View.fieldOfView * System.Math.PI / 360), aspect = Screen.width / (float)Screen.height;
            // The placement camera looks straight down, its screen up along +Z.
            float depth = -d.y, sx = (d.x / depth / (tanHalf * aspect) + 1f) * .5f * Screen.width, sy = (d.z / depth / tanHalf + 1f) * .5f * Screen.height;
            UnityHost.Tap(sx, sy); Game.Frame();
        }

        [Fact]
        public void TentPlacedWithBFinishesAfterThreeRaidsAndAReturn()
        {
            var world = HomeWithElf();
            var village = world.Settlement;
            Game.Press(KeyCode.B);
            Assert.True(village.Managing);
            Game.Click("Палатка");
            Assert.True(village.Selecting);
            TapCell(world, 6, 7);
            Game.Click("Строить здесь");
            var tent = village.Active;
            Assert.True(tent != null && tent.X == 6 && tent.Z == 7 && tent.Raids == 0 && !village.Selecting);
            for (int raid = 1; raid <= 3; raid++) WinRaid(world);
            Assert.True(tent.Raids == 3 && !tent.Finished && village.HousingCapacity == 0);
            WinRaid(world);
            Assert.True(tent.Finished && village.HousingCapacity == 5);
        }
    }
}
