/*
 * Tests the scripted opening. The hero picks up the club, hunts 15 skeletons to reach level 2, and
 * watches a camera reveal of the boss. Falling into the armory leads to the weapon choice and its
 * consequences: the sword grants gluttony and a level limit of 5, the axe a limit of 3 and a
 * permanent death at the warden. The last test checks level cap carry-over and sword absorption on
 * RaidProgress alone. ReachArmory and Attack are shared by the scene tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class OpeningTests
    {
        /// <summary>Boots a new game, takes the club, hunts to level 2, waits out the reveal and is struck into the armory.</summary>
        static RaidPrototype ReachArmory()
        {
            // E takes the club, the hunt runs to level 2, and 3.5 s covers the 2.3 s plus 1 s
            // reveal the first test times.
            var world = Game.Start(); Game.Boot(world);
            Game.Press(KeyCode.E);
            Game.Hunt(world, () => world.Progress.Level >= 2);
            Game.Run(3.5f);
            world.TeleportHero(world.Dungeon.BossRoomCenter + Vector3.up * .1f); Game.Frame();
            // A full-health hit from the boss inside its room triggers the fall; 1.5 s lets it
            // land in the armory.
            world.Damage(world.Progress.MaxHealth, world.Boss); Game.Run(1.5f);
            Assert.Equal(OpeningStage.Armory, world.Opening.Stage);
            return world;
        }

        /// <summary>Holds Space for up to the given seconds until the condition holds.</summary>
        static void Attack(System.Func<bool> done, float seconds)
        {
            // Holds Space and steps 0.25 s at a time until the condition holds or the time runs
            // out, then releases and asserts.
            UnityHost.KeyDown(KeyCode.Space);
            for (float t = 0; t < seconds && !done(); t += .25f) Game.Run(.25f);
            UnityHost.KeyUp(KeyCode.Space); Game.Frame();
            Assert.True(done());
        }

        [Fact]
        public void ClubFirstHuntBossRevealAndFallIntoArmory()
        {
            var world = Game.Start(); Game.Boot(world);
            var opening = world.Opening;
            Assert.True(Game.Shows("E · Поднять дубинку"));
            Game.Press(KeyCode.E);
            Assert.True(opening.HasClub);
            Assert.Equal(OpeningStage.FirstHunt, opening.Stage);

            Attack(() => world.Progress.Kills >= 2, 10f);
            int kills = world.Progress.Kills;
            // During the first hunt each kill gives exactly one experience.
            Assert.Equal(kills, world.Progress.Experience);
            Assert.True(Game.Shows("Победите скелетов: " + kills + " / 15."), Gluttony.Raid.Player.Program.Screen());
            Assert.True(Game.Shows("Скелетов побеждено: " + kills + " / 15"), Gluttony.Raid.Player.Program.Screen());

            // Level 2 is reached exactly at the 15th kill, which locks controls and turns the
            // camera to the boss room.
            Game.Hunt(world, () => world.Progress.Level >= 2); Game.Frame();
            Assert.Equal(15, world.Progress.Kills);
            Assert.Equal(world.Dungeon.BossRoomCenter, opening.CameraFocus);
            Assert.True(world.ControlsLocked && world.Boss.Available);
            Game.Run(2.3f);
            // 2.3 s into the reveal the camera sits about (0, 19, -14) from the room center; after
            // another second control returns.
            Assert.True(Vector3.Distance(world.View.transform.position, world.Dungeon.BossRoomCenter + new Vector3(0, 19, -14)) < 1f);
            Game.Run(1f);
            Assert.Equal(OpeningStage.BossRevealed, opening.Stage);
            Assert.True(opening.BossRevealed && opening.CameraFocus == null && !world.ControlsLocked);

            // Standing 2 units south of the room center sets off the fall, which leaves the hero
            // at 30% of max health.
            world.TeleportHero(world.Dungeon.BossRoomCenter + new Vector3(0, .1f, -2f));
            for (float t = 0; t < 20f && opening.Stage == OpeningStage.BossRevealed; t += .1f) Game.Run(.1f);
            Assert.Equal(OpeningStage.Falling, opening.Stage);
            Assert.True(opening.HasEnteredBossArea);
            Assert.Equal(world.Progress.MaxHealth * .3f, world.Health, 2);
            Game.Run(1.5f);
            Assert.Equal(OpeningStage.Armory, opening.Stage);
            // The landing puts the hero within 4 units of the armory center with the weapon choice
            // open.
            Assert.True(opening.WeaponChoiceVisible && Vector3.Distance(world.Hero.position, opening.ArmoryCenter) < 4f);
            Assert.True(Game.Shows("Осмотреть меч"));
        }

        [Fact]
        public void ArmoryInspectsAllWeaponsReadsInscriptionTakesSwordAndReturns()
        {
            var world = ReachArmory();
            var opening = world.Opening;
            // Inspection cycles spear, axe, sword; the preview object takes the weapon's name.
            Game.Click("Осмотреть копьё");
            Assert.Equal("spear", opening.InspectedWeapon); Assert.Equal("spear", opening.WeaponPreview.name);
            Game.Click("посмотреть другое оружие");
            Assert.Equal("axe", opening.InspectedWeapon); Assert.Equal("axe", opening.WeaponPreview.name);
            Game.Click("посмотреть другое оружие");
            Assert.Equal("sword", opening.InspectedWeapon); Assert.Equal("sword", opening.WeaponPreview.name);
            // The take button is hidden until the inscription has been read and closed.
            Assert.False(Game.Shows("Взять"));
            Game.Click("надпись");
            Assert.True(Game.Shows("Да будешь проклят ты грехом Чревоугодие"));
            Game.Click("Закрыть");
            Assert.True(opening.InscriptionRead);
            Game.Click("Взять");
            Assert.Equal("sword", opening.SelectedWeapon);
            // Taking the sword unlocks gluttony and sets the level limit to 5.
            Assert.True(world.Progress.HasGluttony);
            Assert.Equal(5, world.Progress.LevelLimit);
            Assert.Equal(OpeningStage.SwordChosen, opening.Stage);

            // E from the armory returns the hero to the dungeon start in the Empowered stage.
            Game.Press(KeyCode.E);
            Assert.Equal(OpeningStage.Empowered, opening.Stage);
            Assert.True(Vector3.Distance(world.Hero.position, world.Dungeon.Start) < 1f);
        }

        [Fact]
        public void SwordKillsAbsorbToLevelFiveAndWardenDeathSendsHomeWithAppraisal()
        {
            var world = ReachArmory();
            var opening = world.Opening;
            // The same choice made through the API calls, in the order the buttons require.
            Assert.True(opening.InspectWeapon("sword") && opening.ShowInscription()); opening.CloseInscription();
            Assert.True(opening.ChooseSword());
            Game.Press(KeyCode.E);

            // Only kills made after the 15 hunt kills are checked to raise absorbed strength.
            float strength = world.Progress.AbsorbedStrength;
            world.TeleportHero(world.Enemies.First(e => !e.IsBoss && e.Alive && e.Available).transform.position + Vector3.back);
            Attack(() => world.Progress.Kills > 15, 10f);
            Assert.True(world.Progress.AbsorbedStrength > strength);
            // One experience short of level 5 leaves level 4. The next kill reaches 5, and a kill
            // at the limit leaves experience at 0.
            world.Progress.Absorb(world.Progress.ExperienceToLevel(5) - 1, 0, 0f);
            Assert.Equal(4, world.Progress.Level);
            world.Enemies.First(e => !e.IsBoss && e.Alive && e.Available).Hit(1e7f);
            Assert.Equal(5, world.Progress.Level);
            world.Enemies.First(e => !e.IsBoss && e.Alive && e.Available).Hit(1e7f);
            Assert.Equal(5, world.Progress.Level); Assert.Equal(0, world.Progress.Experience);
            Game.Frame();
            Assert.True(Game.Shows("ПОРА К БОССУ"));

            world.TeleportHero(world.Dungeon.BossRoomCenter + Vector3.up * .1f); Game.Frame();
            // Killing the warden at level 5 grants appraisal and sends the hero home to the spawn.
            world.Boss.Hit(1e9f); Game.Frame();
            Assert.True(world.Progress.HasAppraisal && opening.BossDefeated && opening.AtHome);
            Assert.True(Vector3.Distance(world.Hero.position, world.Home.Spawn) < 1f);
        }

        [Fact]
        public void RejectingSwordTwiceTakesAxeAndWardenEndsRunAtTenPercent()
        {
            var world = ReachArmory();
            var opening = world.Opening;
            // Read the inscription, then reject the sword; after a second it pleads, and a second
            // rejection removes it from the choices.
            Game.Click("Осмотреть меч"); Game.Click("надпись"); Game.Click("Закрыть");
            Game.Click("выбрать другое оружие"); Game.Run(1f);
            Assert.True(opening.SwordPlea && Game.Shows("Возьми меня, не пожалеешь"));
            Game.Click("выбрать другое оружие");
            Assert.True(opening.AlternativeChoice && opening.WeaponPreview == null);
            Assert.False(Game.Shows("Осмотреть меч"));
            Game.Click("Осмотреть топор");
            Game.Click("Взять");
            Assert.Equal("axe", opening.SelectedWeapon);
            Assert.False(world.Progress.HasGluttony);
            // The axe gives no gluttony and a level limit of 3.
            Assert.Equal(3, world.Progress.LevelLimit);
            Game.Press(KeyCode.E);
            Assert.Equal(OpeningStage.Empowered, opening.Stage);

            world.TeleportHero(world.Dungeon.BossRoomCenter + new Vector3(0, .1f, -2f)); Game.Frame();
            // Fighting the warden with the axe ends in permanent death within 20 s, with the boss
            // alive at 10% health.
            Attack(() => world.PermanentlyDead, 20f);
            Assert.Equal(.1f, world.Boss.HealthFraction, 3);
            Assert.True(world.Boss.Alive && world.Health == 0 && !opening.AtHome);
            // After 4 s the restart prompt is shown.
            Game.Run(4f);
            Assert.True(world.PermanentlyDead && Game.Shows("Начать заново"));
            // Equipping the sword removes the axe model from the hero.
            world.EquipWeapon("sword"); Game.Frame();
            Assert.DoesNotContain(world.Hero.GetComponentsInChildren<Transform>(), part => part.name == "Топор героя");
        }

        [Fact]
        public void LevelCapCarryOverAndSwordAbsorption()
        {
            var progress = new RaidProgress();
            progress.BeginOpening(); progress.SetLevelLimit(5); progress.UnlockGluttony();
            // At level 1, 20 experience lifts to level 2 with 5 left over, and 3 strength at stage
            // 0 absorbs 30%, giving 0.9.
            Assert.Equal(1, progress.AbsorbEnemy(20, 3, 0f));
            Assert.Equal(2, progress.Level); Assert.Equal(5, progress.Experience);
            Assert.Equal(.9f, progress.AbsorbedStrength, 3);
            // 1000 experience gains only the 3 levels up to the limit of 5; the surplus is
            // dropped, leaving experience 0.
            Assert.Equal(3, progress.AbsorbEnemy(1000, 0, 0f));
            Assert.Equal(5, progress.Level); Assert.Equal(0, progress.Experience);
            Assert.Equal(0, progress.AbsorbEnemy(10, 0, 0f));
            Assert.Equal(0, progress.Experience);
            // Absorption percent by sword stage: 0 and 1 give 30, 2 gives 50, 3 gives 75, and 4
            // and above give 100.
            Assert.Equal(new[] { 30, 30, 50, 75, 100, 100 }, new[] { 0, 1, 2, 3, 4, 10 }.Select(RaidProgress.AbsorptionPercentAt));
            // Restoring at stage 3 makes 4 strength absorb 75%, adding 3.0 to 0.9 for 3.9.
            var saved = progress.Capture(); saved.swordStage = 3; progress.Restore(saved, "sword");
            progress.AbsorbEnemy(0, 4, 0f);
            Assert.Equal(3.9f, progress.AbsorbedStrength, 3);

            var opening = new RaidProgress();
            opening.BeginOpening();
            // Without a set limit or gluttony, 18 experience gives no level, experience reads 1,
            // and no strength is absorbed.
            Assert.Equal(0, opening.AbsorbEnemy(18, 5, 0f));
            Assert.Equal(1, opening.Experience); Assert.Equal(0f, opening.AbsorbedStrength);
        }
    }
}
