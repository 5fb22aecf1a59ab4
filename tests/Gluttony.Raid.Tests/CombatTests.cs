/*
 * Drives the hero through movement, a held attack, death, revival and enemy respawn, then checks
 * the damage rules. These cover the frenzy halving, critical rolls, poison, life steal and
 * regrowth.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class CombatTests
    {
        [Fact]
        public void HeroMovesStrikesDiesAndRisesWhileSkeletonsReturn()
        {
            var world = Game.Start();
            // While a clip shows, controls are locked and damage is ignored.
            Assert.True(world.CinematicVisible && world.ControlsLocked);
            // Damage returns the amount applied, which is zero while a clip shows.
            Assert.Equal(0f, world.Damage(100f));
            Game.Boot(world);
            world.TeleportHero(world.Opening.ClubPosition + Vector3.back); Game.Press(KeyCode.E);
            var start = world.Hero.position;
            // Holding W for half a second must move the hero more than two units.
            UnityHost.KeyDown(KeyCode.W); Game.Run(.5f); UnityHost.KeyUp(KeyCode.W);
            Assert.True(Vector3.Distance(start, world.Hero.position) > 2f);

            var enemy = world.Enemies.First(e => !e.IsBoss && e.Alive && e.Available);
            // Only the chosen enemy keeps its component enabled, so no other enemy interferes.
            foreach (var other in world.Enemies) other.enabled = other == enemy;
            enemy.transform.position = world.Hero.position + Vector3.forward * 2f;
            UnityHost.KeyDown(KeyCode.Space);
            // Space stays held for up to 600 frames or until the enemy dies.
            for (int frame = 0; frame < 600 && enemy.Alive; frame++) Game.Frame();
            UnityHost.KeyUp(KeyCode.Space);
            Assert.False(enemy.Alive);
            // Before the sword, each kill is worth exactly one experience.
            Assert.True(world.Progress.Kills >= 1);
            Assert.Equal(world.Progress.Kills, world.Progress.Experience);

            world.Damage(1e6f);
            Assert.True(world.Dead);
            // 3.1 seconds covers the wait before revival at full health.
            Game.Run(3.1f);
            Assert.False(world.Dead);
            Assert.Equal(world.Progress.MaxHealth, world.Health);
            // After 30 more seconds the killed skeleton must be alive again.
            Game.Run(30f);
            Assert.True(enemy.Alive);
        }

        [Fact]
        public void FrenzyPenaltyCriticalsPoisonLifeStealAndRegeneration()
        {
            var progress = new RaidProgress();
            // After the penalty, absorbed dexterity and intellect are 1 and 3, half of the 2 and 6
            // passed. Experience is halved with integer division.
            progress.Absorb(7, 4, 0f, 2, 6);
            float strength = progress.AbsorbedStrength;
            int experience = progress.Experience;
            progress.ApplyFrenzyPenalty();
            Assert.Equal(strength / 2f, progress.AbsorbedStrength);
            Assert.Equal(1f, progress.AbsorbedDexterity);
            Assert.Equal(3f, progress.AbsorbedIntellect);
            Assert.Equal(experience / 2, progress.Experience);

            var world = Game.Start(); Game.Boot(world);
            // At base dexterity, rolls of 0 and .5 give the same damage. With 1000 dexterity, a
            // roll of 0 crits for AttackDamage times CriticalMultiplier.
            Assert.Equal(world.RollAttackDamage(0f), world.RollAttackDamage(.5f));
            world.Progress.BaseDexterity = 1000;
            Assert.True(world.RollAttackDamage(0f) > world.RollAttackDamage(.5f));
            Assert.Equal(world.Progress.AttackDamage * world.Progress.CriticalMultiplier, world.RollAttackDamage(0f), 3);

            var enemy = world.Enemies.First(e => !e.IsBoss && e.Alive && e.Available);
            foreach (var other in world.Enemies) other.enabled = other == enemy;
            Assert.True(world.Progress.AcquireSkill(RaidTalent.AttackPoison, 1f));
            Assert.True(world.Progress.SelectPoisonAttack(true));
            float untouched = enemy.HealthFraction;
            // A tiny .01 hit still applies poison, and a one-second tick lowers health further.
            world.HitWithBasicAttack(enemy, .01f, 0f);
            float struck = enemy.HealthFraction;
            enemy.TickPoison(1f);
            Assert.True(struck < untouched && enemy.HealthFraction < struck);

            world.Damage(world.Progress.MaxHealth * .5f);
            float wounded = world.Health;
            world.HitWithBasicAttack(enemy, 5f, -1f);
            // Without life steal, a hit leaves the wounded hero's health unchanged.
            Assert.Equal(wounded, world.Health);
            world.Progress.LearnLifeSteal(.5f);
            world.HitWithBasicAttack(enemy, 5f, -1f);
            Assert.True(world.Health > wounded);
            wounded = world.Health;
            world.Progress.AcquireSkill(RaidTalent.Regrowth, 2f);
            world.TickRecovery(1f);
            // With Regrowth at 2, a one-second recovery tick adds exactly 2 health.
            Assert.Equal(wounded + 2f, world.Health, 3);
        }
    }
}
