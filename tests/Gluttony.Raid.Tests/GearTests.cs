/*
 * Tests how gear drops from the boss chest and how worn gear changes the hero's stats and model.
 * The first test plays the whole loop through key presses and button clicks: become a ghoul, kill
 * the boss, claim the chest, go home, then equip and unequip from the inventory window. The second
 * test checks each gate on the chest and its loot. The third test checks the item stat formulas
 * and how gear bonuses add to progress. The two helpers read the world: one finds the single worn
 * item across the six slots, the other counts the meshes on the hero.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class GearTests
    {
        /// <summary>
        /// Casts 0..5 to RaidGearSlot and returns the one equipped item, or null when nothing is
        /// worn; SingleOrDefault throws if two slots are filled, so this also checks that only one
        /// piece is on.
        /// </summary>
        static RaidGearItem Worn(RaidPrototype world) => Enumerable.Range(0, 6).Select(slot => world.Inventory.Equipped((RaidGearSlot)slot)).SingleOrDefault(item => item != null);
        /// <summary>
        /// Counts MeshRenderer components on the hero and its children, so the tests can see that
        /// equipping attaches a visible model and unequipping removes it.
        /// </summary>
        static int Pieces(RaidPrototype world) => world.Hero.GetComponentsInChildren<MeshRenderer>().Length;

        [Fact]
        public void GhoulTakesBossChestLootAndWearsItAtHome()
        {
            var world = Game.ReachHomeAfterGoddess();
            AscensionTests.BecomeGhoul(world);
            Game.EnterFirstOffer(world);
            // A 1e8 hit ends the boss in one call. The chest must then be unlocked while the hero
            // is still inside the raid.
            world.Boss.Hit(1e8f, false);
            Assert.True(world.Inventory.ChestUnlocked && !world.Opening.AtHome);
            // One unit behind the first cache is within reach for E. The second test shows that
            // four units is too far.
            world.TeleportHero(world.Inventory.FirstCachePosition.Value + Vector3.back);
            Game.Press(KeyCode.E);
            Assert.True(world.Inventory.LootVisible && Game.Shows("СУНДУК БОССА"));
            Game.Click("Забрать и вернуться");
            Assert.True(world.Opening.AtHome && world.Inventory.ItemCount == 1);

            var p = world.Progress;
            // Stats and the mesh count are captured before equipping so the later asserts can
            // demand exact additive changes.
            float strength = p.Strength, dexterity = p.Dexterity, intellect = p.Intellect; int pieces = Pieces(world);
            Game.Press(KeyCode.I);
            Assert.True(world.Inventory.Visible);
            // The extra frame lets the GUI redraw, so the item name and the unequip button are in
            // the recorded output.
            Game.Click("Надеть"); Game.Frame();
            var item = Worn(world);
            Assert.True(item != null && Game.Shows(item.Name) && Game.Shows("Снять"));
            // Exact equality: each gear stat adds straight onto the hero's stat with no scaling,
            // as the third test also requires.
            Assert.True(p.Strength == strength + item.Strength && p.Dexterity == dexterity + item.Dexterity && p.Intellect == intellect + item.Intellect);
            Assert.True(item.Strength + item.Dexterity + item.Intellect > 0 && Pieces(world) > pieces);
            Game.Click("Снять");
            // Unequipping must restore all three stats and the mesh count exactly, and leave every
            // slot empty.
            Assert.True(Worn(world) == null && p.Strength == strength && p.Dexterity == dexterity && p.Intellect == intellect && Pieces(world) == pieces);
            Game.Click("Закрыть");
            Assert.False(world.Inventory.Visible);
        }

        [Fact]
        public void BossChestAndLootOnlyForAGhoulOnceTheBossIsDead()
        {
            var world = Game.ReachHomeAfterGoddess();
            var inventory = world.Inventory;
            Game.EnterFirstOffer(world);
            // Outside ghoul form no cache spawns, the inventory cannot unlock or open, and Add
            // refuses an item.
            Assert.True(inventory.CacheCount == 0 && !inventory.Unlocked && !inventory.Open() && !inventory.Add(new RaidGearItem(RaidGearSlot.Ring, 1)));
            world.Boss.Hit(1e8f, false);
            Assert.True(world.Opening.AtHome && !inventory.ChestUnlocked);
            Game.Press(KeyCode.I);
            Assert.False(inventory.Visible);

            AscensionTests.BecomeGhoul(world);
            Game.EnterFirstOffer(world);
            // As a ghoul one cache spawns, but it stays locked and shows no loot on E while the
            // boss lives.
            Assert.True(inventory.CacheCount == 1 && !inventory.ChestUnlocked);
            world.TeleportHero(inventory.FirstCachePosition.Value + Vector3.back);
            Game.Press(KeyCode.E);
            Assert.False(inventory.LootVisible);
            world.Boss.Hit(1e8f, false);
            world.TeleportHero(inventory.FirstCachePosition.Value + Vector3.back * 4f);
            // Once the boss is dead, four units back is still out of collection range; one unit
            // back is in range.
            Assert.False(inventory.CollectNearby());
            world.TeleportHero(inventory.FirstCachePosition.Value + Vector3.back);
            // ClaimLoot succeeds once and then returns false, adds one item and sends the hero
            // home.
            Assert.True(inventory.CollectNearby() && inventory.ClaimLoot() && !inventory.ClaimLoot() && inventory.ItemCount == 1 && world.Opening.AtHome);

            Game.EnterFirstOffer(world);
            // Equip is refused inside a raid. Interact at the entrance goes home and clears the
            // cache count.
            Assert.False(inventory.Equip(0));
            Assert.True(world.Opening.Interact() && world.Opening.AtHome && inventory.CacheCount == 0);
        }

        [Fact]
        public void GearBonusesBySlotAndTierAddOutsideTheFormMultiplier()
        {
            var six = Enumerable.Range(0, 6).Select(slot => new RaidGearItem((RaidGearSlot)slot, 1)).ToArray();
            // At tier 1, the six slots together give strength 6, dexterity 5 and intellect 5.
            Assert.True(six.Sum(i => i.Strength) == 6 && six.Sum(i => i.Dexterity) == 5 && six.Sum(i => i.Intellect) == 5);
            // The main stat of a slot grows with tier: at tier 10 the body gives strength 40,
            // pants dexterity 30 and the ring intellect 30.
            Assert.True(new RaidGearItem(RaidGearSlot.Body, 10).Strength == 40 && new RaidGearItem(RaidGearSlot.Pants, 10).Dexterity == 30 && new RaidGearItem(RaidGearSlot.Ring, 10).Intellect == 30);
            // Tier 0 is raised to 1, tier 250 gloves give 200 strength, and the name is the slot
            // word, a middle dot and the tier.
            Assert.True(new RaidGearItem(RaidGearSlot.Gloves, 0).Tier == 1 && new RaidGearItem(RaidGearSlot.Gloves, 250).Strength == 200 && new RaidGearItem(RaidGearSlot.Boots, 3).Name == "Ботинки · 3");

            var ghoul = new RaidProgress { Level = 10 };
            Assert.True(ghoul.AscendGhoul());
            float strength = ghoul.Strength, dexterity = ghoul.Dexterity, intellect = ghoul.Intellect, health = ghoul.MaxHealth;
            ghoul.SetGearBonuses(4, 3, 2);
            // Bonuses of 4/3/2 add directly to the ascended stats, and max health rises by 8 for
            // this set.
            Assert.True(ghoul.Strength == strength + 4 && ghoul.Dexterity == dexterity + 3 && ghoul.Intellect == intellect + 2 && ghoul.MaxHealth == health + 8);
            ghoul.SetGearBonuses(-5, -1, 0);
            // Negative bonuses are floored at zero: GearStrength reads 0 and strength and
            // dexterity fall back to base.
            Assert.True(ghoul.Strength == strength && ghoul.Dexterity == dexterity && ghoul.GearStrength == 0);
        }
    }
}
