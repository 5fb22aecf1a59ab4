/*
 * Tests the home area. The first test covers the goddess's first speech, which blocks the campfire
 * until it is finished and only then marks her as met. The second covers the campfire's three raid
 * cards and the skills menu. Both tests drive the game with simulated keys and clicks, then read
 * world state and the recorded GUI.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class HomeTests
    {
        [Fact]
        public void GoddessSpeaksOnFirstArrivalAndAcceptingSetsTheLimitAndFreesTheCampfire()
        {
            // One frame after arrival lets the goddess window draw before it is checked.
            var world = Game.ReachHome(); Game.Frame();
            Assert.True(world.Goddess.Visible && Game.Shows("Далее"));
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            // While she is speaking, the campfire refuses to open even with the hero standing in
            // range.
            Assert.True(world.Goddess.CampfireBlocked && !world.Expeditions.Open());
            Game.Press(KeyCode.Return);                        // the first Enter shows the whole page
            Assert.True(world.Goddess.TextComplete && Game.Shows(RaidGoddess.Speech[0]));
            Game.Click("Далее");
            Assert.Equal(1, world.Goddess.Page);
            // Up to 40 Enter presses page through the speech. GoddessMet must stay false on every
            // page, so it is set only when the dialogue closes.
            for (int press = 0; press < 40 && world.Goddess.Visible; press++)
            {
                Assert.False(world.Progress.GoddessMet);
                Game.Press(KeyCode.Return);
            }
            Assert.True(world.Progress.GoddessMet && !world.Goddess.CampfireBlocked);
            // Q opens the appraisal window; it has to be closed before E at the campfire opens the
            // selector.
            Game.Press(KeyCode.Q);
            Assert.True(world.Opening.AppraisalVisible); Game.Frame();
            Assert.True(Game.Shows("ОЦЕНКА"));
            Game.Click("Закрыть оценку");
            Game.Press(KeyCode.E);
            Assert.True(world.Expeditions.SelectorVisible);
        }

        [Fact]
        public void CampfireOffersThreeAssessedCardsAndTheSkillsMenuTakesFourActivesAndPoison()
        {
            var world = Game.ReachHomeAfterGoddess();
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            Game.Press(KeyCode.E); Game.Frame();
            var x = world.Expeditions; int level = world.Progress.Level;
            Assert.True(Game.Shows("Легко") && Game.Shows("Средне") && Game.Shows("Сложно"));
            // Cards list levels level-1, level and level+1 from easy to hard; at level 5 that is
            // 4, 5 and 6, each followed by the boss name and skill. The third argument dumps the
            // screen if the assert fails.
            for (int i = 0; i < 3; i++)
                Assert.True(Game.Shows(x.Offers[i].Name) && Game.Shows("Уровень " + (level - 1 + i) + "\nБосс: " + x.Offers[i].BossName + "\n" + x.Offers[i].SkillName), Gluttony.Raid.Player.Program.Screen());
            // Learning these fills the four active slots in the order learned. AttackPoison sits
            // apart from those four.
            foreach (var talent in new[] { RaidTalent.StoneSkin, RaidTalent.Haste, RaidTalent.Precision, RaidTalent.MagicWard, RaidTalent.GiantForce, RaidTalent.AttackPoison })
                world.Progress.AcquireSkill(talent, 1f);
            Game.Frame(); Game.Click("Умения"); Game.Frame();
            Assert.True(Game.Shows("УМЕНИЯ НА РЕЙД · 4 / 4"));
            // LastFrame holds the widgets recorded in the latest drawn frame; only buttons are
            // kept.
            var buttons = GuiRecorder.LastFrame.Where(r => r.Kind == "button").ToList();
            Assert.Equal(4, buttons.Count(b => b.Text == "Убрать"));
            Assert.DoesNotContain(buttons, b => b.Text == "Выбрать" && b.Enabled);   // a fifth active is refused
            // Removing one active frees a slot. Choosing again refills it to four, and putting
            // poison on the attack does not raise the count past four.
            Game.Click("Убрать"); Game.Frame();
            Assert.Equal(3, world.Progress.ActiveSkillCount);
            Game.Click("Выбрать"); Game.Frame();
            Game.Click("Поставить на атаку"); Game.Frame();
            Assert.True(world.Progress.PoisonAttackSelected && world.Progress.ActiveSkillCount == 4 && Game.Shows("Убрать эффект"));
        }
    }
}
