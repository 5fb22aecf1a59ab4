/*
 * Tests raids started from the campfire. It covers entry, the healing circle and retreat, and the
 * boss skill reward after a victory. It also covers the three-cycle difficulty pattern of the
 * offers, death in a raid keeping progress, the rules of the active loadout, and the elf rescue at
 * level 7. AtCampfire gives each scene test the same starting point beside the fire.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class RaidTests
    {
        /// <summary>A fresh game home after the opening, the goddess heard, the hero by the campfire.</summary>
        static RaidPrototype AtCampfire()
        {
            var world = Game.ReachHomeAfterGoddess();
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f); Game.Frame();
            return world;
        }

        [Fact]
        public void RaidFromTheCampfireRetreatsWithEAndReturnsWithTheBossSkillAfterVictory()
        {
            var world = AtCampfire(); var x = world.Expeditions;
            var offer = x.Offers[0]; int rank = x.OfferRanks[0], level = world.Progress.Level;
            Game.EnterFirstOffer(world);
            // The easy offer runs at level-1 with 31 enemies, and the boss belongs to the chosen
            // location.
            Assert.True(!world.Opening.AtHome && x.Current == offer && x.CurrentLevel == level - 1 && world.Enemies.Count == 31 && world.Boss.Location == offer);
            // Every mob's health equals the balance value, and veterans have 1.4 times that.
            Assert.True(world.Enemies.Where(e => !e.IsBoss).All(e => Mathf.Abs(e.MaximumHealth - x.Balance.MobHealth * (e.Veteran ? 1.4f : 1f)) < .01f));
            Assert.True(world.Dungeon.FindPath(world.Dungeon.Start, world.Dungeon.BossRoomCenter).Count > 20);
            // At half health, one second at the entrance heals between 4% and 7% of max health.
            world.Damage(world.Progress.MaxHealth * .5f, null, false); float hurt = world.Health;
            Game.Run(1f);
            Assert.InRange(world.Health - hurt, world.Progress.MaxHealth * .04f, world.Progress.MaxHealth * .07f);   // healing circle at the entrance
            Game.Press(KeyCode.E);                                                                             // retreat at the entrance
            // Retreating keeps the offer and its rank unchanged.
            Assert.True(world.Opening.AtHome && !x.InRaid && x.Offers[0] == offer && x.OfferRanks[0] == rank);

            Game.EnterFirstOffer(world);
            float owned = world.Progress.SkillPower(offer.Talent), bossSkill = world.Boss.SkillPower;
            world.Boss.Hit(1e9f, false); Game.Frame();
            // After a victory the talent's power is the larger of the owned power and the boss's.
            Assert.True(world.Opening.AtHome && !x.InRaid && world.Progress.SkillPower(offer.Talent) == Mathf.Max(owned, bossSkill) && bossSkill > 0f);
            Assert.Equal(RaidLocation.All[offer.Id + 1], x.Offers[0]);                                          // offers rotate after a victory

            // Gained in the raid but not selected, the shockwave has no button on the next raid
            // until it is chosen at home; then pressing it starts a cooldown.
            Assert.True(world.Progress.HasWardenShockwave && !world.Progress.IsActiveSelected(RaidTalent.WardenShockwave));   // learned in the raid, not in the loadout
            Game.EnterFirstOffer(world);
            Assert.False(Game.Shows("Волна"), Gluttony.Raid.Player.Program.Screen());
            Game.Press(KeyCode.E);
            Assert.True(world.Progress.SelectActive(RaidTalent.WardenShockwave, true));
            Game.EnterFirstOffer(world);
            Game.Click("Волна"); Game.Frame();
            Assert.True(world.SkillCooldown > 0f);
        }

        [Fact]
        public void EveryThirdOfferCycleMakesTheThirdCardUnbearableAndDeathKeepsProgressAndOffers()
        {
            var world = AtCampfire(); var x = world.Expeditions;
            for (int cycle = 0; cycle < 4; cycle++)
            {
                world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
                Assert.True(x.Open()); int level = world.Progress.Level;
                // Every third cycle (cycle % 3 == 2) the third card turns Unbearable at level+3;
                // otherwise it is Hard at level+1.
                var third = cycle % 3 == 2 ? RaidDifficulty.Unbearable : RaidDifficulty.Hard;
                Assert.Equal(new[] { RaidDifficulty.Easy, RaidDifficulty.Medium, third }, x.OfferDifficulties);
                Assert.Equal(new[] { level - 1, level, level + (cycle % 3 == 2 ? 3 : 1) }, x.OfferLevels);
                // Location ids step by cycle: cycle 2 offers ids 2, 5 and 8.
                Assert.Equal(new[] { cycle % 3, 3 + cycle % 3, 6 + cycle % 3 }, x.Offers.Select(o => o.Id));
                x.Close();
                Assert.True(x.Begin(x.Offers[2].Id));
                world.Boss.Hit(1e9f, false); Game.Frame();
                Assert.True(world.Opening.AtHome);
            }
            // One more than the current experience, since one point is absorbed inside the raid.
            var offers = x.Offers; int experience = world.Progress.Experience + 1;
            Assert.True(x.Begin(offers[1].Id));
            world.Progress.Absorb(1, 0, 0f);
            // A lethal hit and 3.2 s bring the hero home at full health, keeping the raid
            // experience and the offers and unlocking the loadout.
            world.Damage(1e9f, null, false); Game.Run(3.2f);
            Assert.True(world.Opening.AtHome && !world.Dead && world.Health == world.Progress.MaxHealth);
            Assert.True(world.Progress.Experience == experience && !world.Progress.RaidLoadoutLocked && x.Offers.SequenceEqual(offers));
        }

        [Fact]
        public void BossSkillIsKeptAtItsStrongestVersion()
        {
            var progress = new RaidProgress(); var talent = RaidTalent.Haste;
            // ReceiveBossSkill returns true only when the power is higher than the owned one.
            Assert.True(progress.ReceiveBossSkill(talent, 10f) && progress.SkillPower(talent) == 10f);
            Assert.False(progress.ReceiveBossSkill(talent, 5f));                   // weaker: kept, and a stronger boss grows likelier
            Assert.False(progress.ReceiveBossSkill(talent, 10f));                  // equal: kept
            Assert.True(progress.SkillPower(talent) == 10f && progress.WinsSinceSkillUpgrade(talent) == 2);
            // Each non-upgrading win multiplies the chance by 1.55: two wins give 0.05 × 1.55².
            Assert.Equal(.05f * 1.55f * 1.55f, progress.NextSkillChance(talent), 5);
            Assert.True(progress.ReceiveBossSkill(talent, 15f) && progress.SkillPower(talent) == 15f);
            // An upgrade resets the win count and the chance to 0.05. NaN, infinity and 0 are
            // rejected and leave the power at 15.
            Assert.True(progress.WinsSinceSkillUpgrade(talent) == 0 && progress.NextSkillChance(talent) == .05f);
            Assert.False(progress.ReceiveBossSkill(talent, float.NaN) || progress.ReceiveBossSkill(talent, float.PositiveInfinity) || progress.ReceiveBossSkill(talent, 0f));
            Assert.Equal(15f, progress.SkillPower(talent));
        }

        [Fact]
        public void LoadoutHoldsFourActivesBesidesPassivesAndPoisonAndLocksInsideARaid()
        {
            var progress = new RaidProgress();
            // Neither poison nor an active can be selected before it is learned.
            Assert.False(progress.SelectPoisonAttack(true) || progress.SelectActive(RaidTalent.Haste, true));   // not learned
            foreach (var talent in new[] { RaidTalent.StoneSkin, RaidTalent.Haste, RaidTalent.Regrowth, RaidTalent.Precision, RaidTalent.MagicWard, RaidTalent.GiantForce, RaidTalent.AttackPoison })
                progress.AcquireSkill(talent, 1f);
            // Learning auto-selects the first four actives in learn order; Regrowth is skipped.
            Assert.Equal(new[] { RaidTalent.StoneSkin, RaidTalent.Haste, RaidTalent.Precision, RaidTalent.MagicWard }, progress.SelectedActiveSkills());
            // With four chosen, GiantForce is refused, and Regrowth cannot be selected at all.
            Assert.False(progress.SelectActive(RaidTalent.GiantForce, true) || progress.SelectActive(RaidTalent.Regrowth, true));
            // Poison on the attack does not count toward the four actives.
            Assert.True(progress.SelectPoisonAttack(true) && progress.ActiveSkillCount == 4);
            progress.BeginRaidLoadout();
            // During a raid the loadout is locked, so neither actives nor poison can change.
            Assert.False(progress.SelectActive(RaidTalent.Haste, false) || progress.SelectPoisonAttack(false));
            progress.AcquireSkill(RaidTalent.BloodFury, 1f);
            progress.EndRaidLoadout();
            // After the raid a slot can be freed and the skill learned mid-raid put in it.
            Assert.True(progress.SelectActive(RaidTalent.Haste, false) && progress.SelectActive(RaidTalent.BloodFury, true) && progress.ActiveSkillCount == 4);
        }

        [Fact]
        public void RaidVictoryAtLevelSevenFreesTheCagedElfAsTheFirstResident()
        {
            var world = AtCampfire();
            // Reaching level 7 makes the raid place the caged elf.
            world.Progress.Absorb(world.Progress.ExperienceToLevel(7), 0, 0f);
            Game.EnterFirstOffer(world);
            Assert.True(world.ElfRescue.CagePresent && !world.ElfRescue.DoorOpen && !world.Settlement.Unlocked);
            world.Boss.Hit(1e9f, false); Game.Frame();
            // The boss's death opens the cage, shows the dialogue and locks controls while the
            // hero stays in the raid.
            Assert.True(world.ElfRescue.Visible && world.ElfRescue.DoorOpen && !world.Opening.AtHome && world.ControlsLocked);
            Game.Press(KeyCode.Return);
            Assert.True(Game.Shows(RaidElfRescue.Thanks) && !world.Progress.ElfRescued);
            Game.Click("В поселение");
            // The rescue is recorded only on the final button: the hero goes home with one
            // resident and the settlement is unlocked.
            Assert.True(world.Opening.AtHome && world.Progress.ElfRescued && world.Progress.VillagePopulation == 1 && world.ElfRescue.ResidentPresent);
            Assert.True(world.Settlement.Unlocked && !world.ElfRescue.CagePresent);
        }
    }
}
