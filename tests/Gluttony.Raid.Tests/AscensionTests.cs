/*
 * Checks the two ascension steps: a trial at level 10 turns the skeleton into a ghoul, and a
 * ghoul's trial at 25 picks one advanced form. The scene test teleports to the campfire, presses E
 * and clicks the trial button, then kills the boss and presses Enter through the elf and goddess
 * dialogs before timing the flash and reading the king's ring screen. The second test checks the
 * same level gates on a bare RaidProgress with no scene.
 */
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class AscensionTests
    {
        /// <summary>
        /// Checks the condition before each Enter press and gives up after 20 presses. The final
        /// assert turns a dialog that never closes into a failure instead of a hang.
        /// </summary>
        static void PressUntil(System.Func<bool> done) { for (int i = 0; i < 20 && !done(); i++) Game.Press(KeyCode.Return); Assert.True(done()); }

        /// <summary>At the campfire: E opens the cards, the trial button starts the ascension raid.</summary>
        static void StartTrial(RaidPrototype world)
        {
            // Places the hero three units on the -z side of the campfire before E opens the cards.
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            Game.Press(KeyCode.E);
            Game.Click("Рейд возвышения");
        }

        /// <summary>Strikes down the trial boss, frees the caged elf if there is one, and reads the goddess out; the flash then plays.</summary>
        static void WinTrial(RaidPrototype world)
        {
            // Guards against the trial button having started an ordinary raid.
            Assert.True(world.Expeditions.IsAscensionTrial);
            // Disables every enemy component so none can strike the hero while the dialogs are
            // pressed through.
            foreach (var enemy in world.Enemies) enemy.enabled = false;
            world.Boss.Hit(1e8f, false);
            // With no caged elf the rescue dialog is already hidden, so this presses nothing.
            PressUntil(() => !world.ElfRescue.Visible);
            Assert.True(world.Goddess.AscensionVisible);
            PressUntil(() => !world.Goddess.Visible);
        }

        /// <summary>From home past the goddess: level 10, ghoul ascension played to its end, the king's ring shown and closed.</summary>
        internal static void BecomeGhoul(RaidPrototype world)
        {
            world.Progress.Absorb(world.Progress.ExperienceToLevel(10), 0, 0f, 0, 0);
            StartTrial(world); WinTrial(world);
            // 1.3 seconds matches the .7 plus .6 the main test waits through the flash and the
            // info panel.
            Game.Run(1.3f);
            PressUntil(() => world.Expeditions.KingsRingSceneVisible);
            Game.Click("Продолжить");
            Assert.True(world.Progress.IsGhoul && world.Opening.AtHome && !world.ControlsLocked);
        }

        [Fact]
        public void TrialAtTenMakesAGhoulWithDashAndRingAndTrialAtTwentyFiveChoosesAForm()
        {
            var world = Game.ReachHomeAfterGoddess();
            world.Progress.Absorb(world.Progress.ExperienceToLevel(10), 0, 0f, 0, 0);
            float strength = world.Progress.Strength;
            StartTrial(world);
            WinTrial(world);
            // Right after the win the clip is playing but the form has not changed yet; by .7 s
            // the flash is past half and the hero is a ghoul.
            Assert.True(world.Ascension.Playing && !world.Progress.IsGhoul);
            Game.Run(.7f);
            Assert.True(world.Ascension.Flash > .5f && world.Progress.IsGhoul);
            Game.Run(.6f);
            // The ghoul body is looked up as a child path under the hero transform.
            Assert.True(world.Ascension.InfoVisible && world.Inventory.Unlocked && world.Hero.Find("Гуль/Тело гуля") != null && world.Progress.Strength > strength);
            PressUntil(() => world.Expeditions.KingsRingSceneVisible);
            Assert.True(world.Progress.HasKingsRing && world.Opening.AtHome && Game.Shows("ПЕРСТЕНЬ КОРОЛЯ"));
            Game.Click("Продолжить");
            Vector3 start = world.Hero.position;
            // Within 0.1 s the dash must carry the hero over half a unit and drop DodgeReady below
            // 1.
            Game.Press(KeyCode.LeftShift); Game.Run(.1f);
            Assert.True(Vector3.Distance(start, world.Hero.position) > .5f && world.DodgeReady < 1f);
            Game.Press(KeyCode.I);
            Assert.True(world.Inventory.Visible && Game.Shows("Перстень короля"));
            Game.Press(KeyCode.I);

            world.Progress.Absorb(world.Progress.ExperienceToLevel(25), 0, 0f, 0, 0);
            StartTrial(world);
            // At level 25 the goddess speaks first and the hero stays home until her pages are
            // pressed through.
            Assert.True(world.Goddess.Visible && world.Opening.AtHome);
            PressUntil(() => !world.Goddess.Visible);
            // Tier 2 is the higher trial, and its raid level follows the hero's level of at least
            // 25.
            Assert.True(world.Expeditions.TrialTier == 2 && world.Expeditions.CurrentLevel >= 25);
            WinTrial(world);
            Assert.True(world.Ascension.Choosing);
            strength = world.Progress.Strength;
            Game.Click("Орк");
            Game.Run(1.3f);
            // "Орк" maps to AdvancedForm 1.
            Assert.True(world.Progress.AdvancedForm == 1 && world.Progress.FormName == "ОРК" && world.Progress.Strength > strength);
            PressUntil(() => !world.Ascension.Visible);
            // A ghoul's raid keeps the hero by the boss chest until its loot is taken.
            Assert.True(world.Inventory.ChestUnlocked && !world.Opening.AtHome);
            // Value throws if the raid placed no cache, which fails the test.
            world.TeleportHero(world.Inventory.FirstCachePosition.Value + Vector3.back);
            Game.Press(KeyCode.E);
            Game.Click("Забрать и вернуться");
            // The ring scene is shown only once; returning from this raid skips it.
            Assert.True(world.Opening.AtHome && !world.Expeditions.KingsRingSceneVisible);
        }

        [Fact]
        public void GhoulAtTenOnceAndOneOfThreeFormsAtTwentyFiveForAGhoulOnly()
        {
            // Level 9 is one below the ghoul gate, so both the check and the attempt fail.
            var p = new RaidProgress { Level = 9 };
            Assert.True(!p.CanAscendGhoul && !p.AscendGhoul() && !p.IsGhoul);
            p.Level = 25;
            // A skeleton at 25 may still become a ghoul, but the higher step needs the ghoul
            // first.
            Assert.True(p.CanAscendGhoul && !p.CanAscendHigher && !p.AscendHigher(1) && p.FormName == "СКЕЛЕТ");
            p.Level = 10;
            float skeleton = p.Strength;
            Assert.True(p.AscendGhoul() && p.IsGhoul && !p.CanAscendGhoul && !p.AscendGhoul() && p.FormName == "ГУЛЬ" && p.Strength > skeleton);
            p.Level = 24;
            Assert.True(!p.CanAscendHigher && !p.AscendHigher(2));
            p.Level = 25;
            float ghoul = p.Strength;
            // Choices 0 and 4 fall outside the three forms; rejecting them leaves AdvancedForm at
            // 0.
            Assert.True(p.CanAscendHigher && !p.AscendHigher(0) && !p.AscendHigher(4) && p.AdvancedForm == 0);
            Assert.True(p.AscendHigher(2) && p.AdvancedForm == 2 && p.FormName == "ВЫСШИЙ ГУЛЬ" && p.Strength > ghoul);
            // A chosen form is final: no second higher step, and no way back to the ghoul step.
            Assert.True(!p.CanAscendHigher && !p.AscendHigher(3) && p.AdvancedForm == 2 && !p.CanAscendGhoul);
        }
    }
}
