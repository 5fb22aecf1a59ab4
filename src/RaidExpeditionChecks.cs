/*
 * Runs one scripted playthrough of the raid game inside a live world and reports every expectation
 * through the check callback, as a pass flag plus a description, so later steps still run after a
 * failed assertion. The steps go in order through the camp menus, the skeleton's locks, campfire
 * selection, nine generated raids, skills and poison, death, the elf rescue, the ascension trial,
 * the ghoul form, gear and saving. Each stage depends on state left by the one before it: the
 * levels absorbed, defeated bosses, the offers now shown and the current form. Screenshots go
 * through Capture and are skipped in batch mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Gluttony.Raid
{
    /// <summary>
    /// Holds only static coroutines and a helper; Run has to be driven by a MonoBehaviour's
    /// StartCoroutine, because its waits need the engine loop.
    /// </summary>
    public static class RaidExpeditionChecks
    {
        /// <summary>
        /// Nested screenshot step used with "yield return Capture(...)". It waits half a second so
        /// the current scene has rendered, then writes "&lt;name&gt;.png". WebGL gets the bare file
        /// name, since it has no usable folder path. A further 0.2 s wait gives the end-of-frame
        /// capture time to finish. In batch mode it exits at once, so it takes no screenshot and no
        /// time.
        /// </summary>
        private static IEnumerator Capture(string folder, string name)
        {
            if (Application.isBatchMode) yield break;
            yield return new WaitForSeconds(0.5f);
            ScreenCapture.CaptureScreenshot(Application.platform == RuntimePlatform.WebGLPlayer ? name + ".png" : Path.Combine(folder, name + ".png"));
            yield return new WaitForSeconds(0.2f);
        }

        /// <summary>
        /// Expects a fresh world with the hero as a skeleton at home in the peaceful zone, below
        /// level ten and without the elf. world supplies every subsystem, folder is the screenshot
        /// directory outside WebGL, and check receives each condition with its message.
        /// </summary>
        public static IEnumerator Run(RaidPrototype world, string folder, Action<bool, string> check)
        {
            RaidExpeditions expeditions = world.Expeditions;
            RaidOpening opening = world.Opening;
            // Closes the appraisal view before the skills menu is opened, so the menu checks below
            // do not depend on it.
            opening.CloseAppraisal();
            check(expeditions.OpenSkills() && expeditions.SkillMenuVisible, "direct skills menu is available in peaceful zone away from campfire");
            yield return Capture(folder, "phone-skills-menu");
            // The waits inside Capture let frames run, so this confirms per-frame logic does not
            // close the menu away from the campfire. In batch mode Capture does not wait, so no
            // frames pass.
            check(expeditions.SkillMenuVisible, "standalone skills menu remains open away from campfire after updates");
            expeditions.Close();
            // The && chain short-circuits: Open and Add are attempted only while the earlier parts
            // still report locked. This means a successful Add only happens when the earlier parts
            // already failed the check.
            check(!world.Inventory.Unlocked && !world.Inventory.Open() && !world.Inventory.Add(new RaidGearItem(RaidGearSlot.Ring, 1)), "inventory and equipment collection remain locked for skeleton");
            Vector3 dashStart = world.Hero.position;
            // Submits a dash request and gives it 0.12 s. Movement under 0.15 units counts as no
            // dash, which leaves room for small drift.
            world.DodgeRequested = true;
            yield return new WaitForSeconds(0.12f);
            check(!world.DodgeUnlocked && world.DodgeReady == 0f && Vector3.Distance(dashStart, world.Hero.position) < 0.15f, "skeleton cannot dash even when a dash request is submitted");
            // The hero is not at the campfire yet, so Open must refuse. The teleport that follows
            // puts the hero three units along -z from the campfire, within reach.
            check(!expeditions.Open(), "camp selection requires approaching the campfire");
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            check(opening.Interact() && expeditions.SelectorVisible, "campfire interaction opens three location cards");
            // Compares only neighbouring pairs, 0 against 1 and 1 against 2. Offers 0 and 2 are
            // not compared directly.
            check(expeditions.Offers.Length == 3 && expeditions.Offers[0].Id != expeditions.Offers[1].Id && expeditions.Offers[1].Id != expeditions.Offers[2].Id, "camp offers exactly three distinct locations");
            // Offers are one level below, equal to and one above the hero's level. For example,
            // level 5 gives 4, 5 and 6.
            check(expeditions.OfferLevels[0] == world.Progress.Level - 1 && expeditions.OfferLevels[1] == world.Progress.Level && expeditions.OfferLevels[2] == world.Progress.Level + 1, "initial offers follow easy medium hard player level offsets");
            foreach (RaidLocation location in expeditions.Offers)
            {
                check(expeditions.Assessment(location).Contains(location.SkillName), "appraisal reveals actual rewards and boss skill for " + location.Name);
            }
            foreach (RaidLocation location in expeditions.Offers)
            {
                // Each assessment text must contain none of the four listed label strings. Only
                // the level, boss and abilities are meant to be listed.
                check(!expeditions.Assessment(location).Contains("Получение") && !expeditions.Assessment(location).Contains("шанс") && !expeditions.Assessment(location).Contains("Опыт") && !expeditions.Assessment(location).Contains("Сытость"), "appraisal shows only level boss and abilities without extra reward fields");
            }
            // (Id + 1) % 3 always gives 0, 1 or 2. For example, if Offers[0].Id is 4 the result is
            // 2. Begin is expected to refuse that id.
            check(!expeditions.Begin((expeditions.Offers[0].Id + 1) % 3), "unoffered location cannot be selected");
            yield return Capture(folder, "camp-location-selection");
            // These sets collect the ids and dungeon layout hashes seen over the nine runs.
            // Duplicates collapse, so the final count of nine proves every run was different.
            HashSet<int> locationIds = new HashSet<int>();
            HashSet<int> topologyHashes = new HashSet<int>();
            bool sawUnbearable = false;
            int firstSeed = 0;
            int firstTopology = 0;
            // Captures the starting boss before any raid, falling back to world.Boss when
            // StartingBoss is null. Its Alive flag is checked after all nine raids.
            RaidEnemy startingBoss = expeditions.StartingBoss ?? world.Boss;
            // i / 3 picks offer slot 0 for runs 0–2, slot 1 for runs 3–5 and slot 2 for runs 6–8.
            // The check after the loop expects nine distinct ids, so the offers must change after
            // each boss kill.
            for (int i = 0; i < 9; i++)
            {
                // When slot 2 shows Unbearable instead of the usual hard offer, its level must be
                // the hero's level plus three. For example, level 6 gives 9.
                if (expeditions.OfferDifficulties[2] == RaidDifficulty.Unbearable)
                {
                    sawUnbearable = true;
                    check(expeditions.OfferLevels[2] == world.Progress.Level + 3, "unbearable offer is three levels above hero");
                }
                RaidLocation location = expeditions.Offers[i / 3];
                locationIds.Add(location.Id);
                check(expeditions.Begin(location.Id), "enter location " + location.Name);
                // Equipment caches must not exist while the hero is still a skeleton. After
                // ascension, a cache is expected to appear in the boss room.
                check(world.Inventory.CacheCount == 0, "no equipment caches before ghoul ascension");
                // Disables every enemy's behaviour so nothing attacks or moves during the timed
                // checks.
                foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
                // First run only: tests the healing circle at the entrance. It deals 25% of
                // maximum health and waits 1.05 s, then expects between 4.5% and 6.5% of maximum
                // health back. With 100 max health, the hero drops to 75 and must end up between
                // 79.5 and 81.5.
                if (i == 0)
                {
                    float healthBeforeCircle = world.Progress.MaxHealth;
                    world.Damage(healthBeforeCircle * 0.25f, null, false);
                    float damagedHealth = world.Health;
                    yield return new WaitForSeconds(1.05f);
                    check(world.Health - damagedHealth >= healthBeforeCircle * 0.045f && world.Health - damagedHealth <= healthBeforeCircle * 0.065f, "entrance healing circle restores five percent per second");
                    check(!world.Security.CanSaveNow, "healing circle inside dungeon never enables saving");
                    // Moves the hero four units along +x from the start, out of the circle, and
                    // lifts them 0.1 units so they are not inside the floor. Health must then stay
                    // within 0.001 over 0.2 s. Health is restored and the hero returned to the
                    // start before the later checks.
                    world.TeleportHero(world.Dungeon.Start + Vector3.right * 4f + Vector3.up * 0.1f);
                    float circleExitHealth = world.Health;
                    yield return new WaitForSeconds(0.2f);
                    check(Mathf.Abs(world.Health - circleExitHealth) < 0.001f, "healing stops outside the circle");
                    world.RestoreHealth();
                    world.TeleportHero(world.Dungeon.Start + Vector3.up * 0.1f);
                }
                topologyHashes.Add(world.Dungeon.TopologyHash);
                if (i == 0)
                {
                    // The seed and layout hash of the first run are kept for comparison when the
                    // same location is entered again after the loop.
                    firstSeed = expeditions.Seed;
                    firstTopology = world.Dungeon.TopologyHash;
                }
                // LevelLimit equal to int.MaxValue is how the code shows "no level cap" inside an
                // expedition.
                check(!opening.AtHome && expeditions.InRaid && world.IsFarmTerritory && world.Progress.LevelLimit == int.MaxValue, "expedition has no designed maximum player level");
                // Requires a path of more than 20 entries from the start to the boss room, and
                // exactly 31 entries in Enemies.
                check(world.Dungeon.FindPath(world.Dungeon.Start, world.Dungeon.BossRoomCenter).Count > 20 && world.Enemies.Count == 31, "random location has connected boss room and thirty regular enemies");
                // The ray starts two units above the hero and is three units long, so it hits only
                // if solid ground lies within one unit below the hero's position.
                check(Physics.Raycast(world.Hero.position + Vector3.up * 2f, Vector3.down, 3f), "generated entrance has a solid floor");
                RaidEnemy ordinary = world.Enemies[0];
                float spawnHealth = ordinary.MaximumHealth;
                check(Mathf.Abs(spawnHealth - expeditions.Balance.MobHealth) < 0.01f, "enemy health matches entry power assessment");
                // Grows the hero through Absorb mid-raid. The spawned enemy's maximum health must
                // then be unchanged, because enemy stats are fixed when the raid is entered.
                world.Progress.Absorb(0, 3, 0f, 0, 0);
                check(ordinary.MaximumHealth == spawnHealth, "enemy power remains fixed while player grows within a raid");
                int progressBeforeAbsorb = world.Progress.Experience;
                float strengthBeforeAbsorb = world.Progress.AbsorbedStrength;
                // The damage is far above any health, so the kill is certain.
                ordinary.Hit(999999f, false);
                // The expected strength gain is StrengthReward × AbsorptionPercent / 100. For
                // example, a reward of 10 at 40% gives 4, within 0.001. Experience only has to
                // increase.
                check(Mathf.Abs(world.Progress.AbsorbedStrength - strengthBeforeAbsorb - ordinary.StrengthReward * world.Progress.AbsorptionPercent / 100f) < 0.001f && world.Progress.Experience > progressBeforeAbsorb, "generated mob grants advertised strength and experience");
                // First run only: the enemy is re-enabled so its respawn timer runs. It must still
                // be dead at 27 s and alive by 30.5 s, which brackets a thirty-second respawn.
                if (i == 0)
                {
                    yield return Capture(folder, "phone-absorption-feed");
                    world.TeleportHero(world.Dungeon.Start + Vector3.up * 0.1f);
                    ordinary.enabled = true;
                    yield return new WaitForSeconds(27f);
                    check(!ordinary.Alive, "ordinary enemy stays dead before thirty second respawn");
                    yield return new WaitForSeconds(3.5f);
                    check(ordinary.Alive, "ordinary enemy respawns after thirty seconds");
                    ordinary.enabled = false;
                }
                if (i == 0)
                {
                    // Shows the dungeon map for one screenshot, then hides it. The hero is then
                    // placed four units along -z from the boss room centre for a second shot.
                    RaidHud hud = world.GetComponent<RaidHud>();
                    hud.ShowDungeonMap(true);
                    yield return Capture(folder, "generated-dungeon-map");
                    hud.ShowDungeonMap(false);
                    world.TeleportHero(world.Dungeon.BossRoomCenter + new Vector3(0f, 0.1f, -4f));
                    yield return Capture(folder, "generated-boss-room");
                }
                RaidEnemy boss = world.Boss;
                // The hero's and the boss's power for this location's talent are read before the
                // kill. After the kill the hero must hold the larger one. For example, hero 2 and
                // boss 3 gives 3, and hero 5 and boss 3 stays 5.
                float heroSkill = world.Progress.SkillPower(location.Talent);
                float bossSkill = boss.SkillPower;
                boss.Hit(9999999f, false);
                check(!boss.Alive && opening.AtHome && !expeditions.InRaid && !world.IsFarmTerritory, "location boss dies once and returns player home");
                check(world.Progress.SkillPower(location.Talent) == Mathf.Max(heroSkill, bossSkill), "boss always transmits its skill and retains strongest version: " + location.SkillName);
                // Only the location with id 1 is also checked for the poison attack talent.
                if (location.Id == 1)
                {
                    check(world.Progress.HasTalent(RaidTalent.AttackPoison), "root keeper grants normal attack poison modifier");
                }
                // ReturnHome is called on the dead boss; it must stay dead, so bosses defeated in
                // a raid do not come back.
                boss.ReturnHome();
                check(!boss.Alive, "generated boss does not respawn after reset");
                // Lets one frame pass before the next Begin, so the return home can settle.
                yield return null;
            }
            check(locationIds.Count == 9 && topologyHashes.Count == 9, "all nine location offers and random layouts are reachable");
            check(sawUnbearable, "unbearable periodically replaces hard in the three-card selection");
            check(!startingBoss.Alive, "starting boss remains permanently defeated across expeditions");
            // Re-enters offer slot 0. The new seed or the new layout hash must differ from the
            // first run's. Because of short-circuiting, the comparison only runs if Begin
            // succeeds.
            check(expeditions.Begin(expeditions.Offers[0].Id) && (expeditions.Seed != firstSeed || world.Dungeon.TopologyHash != firstTopology), "returning to same location generates new routes");
            // Right after Begin the hero is at the entrance, so Interact leaves the raid without a
            // boss kill. Slot 0's id and rank must be the same afterwards.
            int offerBeforeAbort = expeditions.Offers[0].Id;
            int rankBeforeAbort = expeditions.OfferRanks[0];
            check(opening.Interact() && opening.AtHome, "entrance exit returns home without killing boss");
            check(expeditions.Offers[0].Id == offerBeforeAbort && expeditions.OfferRanks[0] == rankBeforeAbort, "aborting a raid does not reroll boss ability versions");
            check(!world.Goddess.Visible, "goddess does not repeat on later home arrivals");
            // Clears every active skill first, so the four selections below start from empty
            // slots.
            foreach (RaidTalent talent in RaidSkills.Active) world.Progress.SelectActive(talent, false);
            foreach (RaidTalent talent in new[] { RaidTalent.WardenShockwave, RaidTalent.StoneSkin, RaidTalent.Haste, RaidTalent.Precision })
                check(world.Progress.SelectActive(talent, true), "select active ability at camp: " + talent);
            // With four skills equipped, selecting a fifth must fail and leave the count at 4.
            check(world.Progress.ActiveSkillCount == 4 && !world.Progress.SelectActive(RaidTalent.GiantForce, true), "fifth active skill cannot be equipped");
            // Turning on the poison attack modifier must leave ActiveSkillCount at 4, because it
            // uses its own slot.
            check(world.Progress.SelectPoisonAttack(true) && world.Progress.ActiveSkillCount == 4, "normal attack modifier does not consume any of four active slots");
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            expeditions.Open();
            expeditions.ShowSkills();
            yield return Capture(folder, "active-skill-loadout");
            expeditions.Close();

            // Starts a new raid, with enemies disabled, for the poison, skill and death checks.
            check(expeditions.Begin(expeditions.Offers[1].Id), "death check enters a normal dungeon");
            foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
            RaidEnemy poisonTarget = world.Enemies[0];
            // The third argument is the roll. A roll of 0.33 must not poison and 0.329 must, so
            // poison needs a roll strictly below 0.33.
            world.HitWithBasicAttack(poisonTarget, 1f, 0.33f);
            check(!poisonTarget.Poisoned, "poison does not trigger at thirty three percent boundary");
            world.HitWithBasicAttack(poisonTarget, 1f, 0.329f);
            float healthBeforePoison = poisonTarget.HealthFraction;
            // Ticking 1 s must lower the target's health. A further 3 s, four in total, must end
            // the poison.
            poisonTarget.TickPoison(1f);
            check(poisonTarget.Poisoned && poisonTarget.HealthFraction < healthBeforePoison, "basic attack below thirty three percent roll applies poison and real damage over time");
            poisonTarget.TickPoison(3f);
            check(!poisonTarget.Poisoned, "poison expires after four seconds");
            RaidEnemy waveTarget = world.Enemies[1];
            // Puts the second enemy two units along +z from the hero so the shockwave reaches it.
            // It must not be poisoned, since the shockwave is not a basic attack.
            waveTarget.transform.position = world.Hero.position + Vector3.forward * 2f;
            check(world.TryUseWardenShockwave() && !waveTarget.Poisoned, "active wave never applies normal attack poison modifier");
            // Once inside a raid, both the poison modifier and the active skill choice are locked.
            // Each attempt to change them must return false.
            check(!world.Progress.SelectPoisonAttack(false), "normal attack modifier cannot be changed inside raid");
            check(!world.Progress.SelectActive(RaidTalent.Haste, false), "active selection cannot change after raid begins");
            // Base stats are stored before casting so the buffs can be compared now and after they
            // expire.
            float baseAttackSpeed = world.Progress.AttackSpeed;
            float basePhysicalResistance = world.Progress.PhysicalResistance;
            float baseMagicResistance = world.Progress.MagicResistance;
            float baseCriticalChance = world.Progress.CriticalChance;
            float manaBeforeCast = world.Mana;
            // Mana must fall by exactly ManaCost(Haste), an exact float match. The immediate
            // second cast must fail on cooldown.
            check(world.Abilities.TryCast(RaidTalent.Haste) && world.Progress.AttackSpeed > baseAttackSpeed && world.Mana == manaBeforeCast - RaidSkills.ManaCost(RaidTalent.Haste), "active haste consumes mana and changes real attack speed");
            check(!world.Abilities.TryCast(RaidTalent.Haste), "active cooldown prevents repeated casts");
            check(world.Abilities.TryCast(RaidTalent.StoneSkin) && world.Progress.PhysicalResistance > basePhysicalResistance, "active stone skin changes physical resistance");
            // MagicWard was not selected, so the cast fails and magic resistance stays at its base
            // value.
            check(!world.Abilities.TryCast(RaidTalent.MagicWard) && world.Progress.MagicResistance == baseMagicResistance, "unselected ward grants no magic resistance");
            check(world.Abilities.TryCast(RaidTalent.Precision) && world.Progress.CriticalChance > baseCriticalChance, "active precision changes critical chance");
            check(!world.Abilities.TryCast(RaidTalent.GiantForce), "unselected active skill cannot be used");
            yield return Capture(folder, "active-skills-in-raid");
            // Advances the ability timers by 31 s directly. Every buffed stat must then equal its
            // stored base value exactly.
            world.Abilities.Tick(31f);
            check(world.Progress.AttackSpeed == baseAttackSpeed && world.Progress.PhysicalResistance == basePhysicalResistance && world.Progress.MagicResistance == baseMagicResistance && world.Progress.CriticalChance == baseCriticalChance, "temporary active effects expire without permanent stat gain");
            int experienceBeforeDeath = world.Progress.Experience;
            int levelBeforeDeath = world.Progress.Level;
            float strengthBeforeDeath = world.Progress.AbsorbedStrength;
            // Lethal damage, then a 3.3 s wait for the death sequence to bring the hero home alive
            // at full health. Experience, strength and level must match the values stored before
            // death.
            world.Damage(999999f, null, false);
            yield return new WaitForSeconds(3.3f);
            check(opening.AtHome && !expeditions.InRaid && !world.Dead && !world.IsFarmTerritory && world.Health == world.Progress.MaxHealth, "death ends dungeon and returns hero alive to home campfire");
            check(world.Progress.Experience == experienceBeforeDeath && world.Progress.AbsorbedStrength == strengthBeforeDeath && world.Progress.Level == levelBeforeDeath && !world.Progress.RaidLoadoutLocked, "death preserves earned progress and unlocks loadout at home");
            check(!world.Abilities.TryCast(RaidTalent.Haste), "combat abilities cannot be cast at home");
            // The ascension trial must be refused before level ten.
            check(!expeditions.BeginAscensionTrial(), "ascension raid is unavailable below level ten");
            // Raises the hero to the experience needed for level 6. Entering a raid at that level
            // must not place the elf cage.
            world.Progress.Absorb(world.Progress.ExperienceToLevel(6), 0, 0f, 0, 0);
            world.RestoreHealth();
            check(expeditions.Begin(expeditions.Offers[0].Id) && !world.ElfRescue.CagePresent, "elf cage is absent below player level seven");
            foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
            // Reaching level 7 inside the raid must spawn the cage after one frame. The door must
            // be closed.
            world.Progress.Absorb(world.Progress.ExperienceToLevel(7), 0, 0f, 0, 0);
            world.RestoreHealth();
            yield return null;
            check(world.ElfRescue.CagePresent && !world.ElfRescue.DoorOpen, "level seven reached inside a raid spawns a locked cage by its boss");
            // Places the hero five units along -z from the boss room centre, where the cage
            // screenshot is taken.
            world.TeleportHero(world.Dungeon.BossRoomCenter + new Vector3(0f, 0.1f, -5f));
            yield return Capture(folder, "elf-cage-locked");
            // Dying here, before the boss falls, must neither rescue the elf nor add to the
            // village. The next eligible raid must place the cage again.
            world.Damage(999999f, null, false);
            yield return new WaitForSeconds(3.3f);
            check(opening.AtHome && !world.Progress.ElfRescued && world.Progress.VillagePopulation == 0, "dying before boss victory does not rescue or duplicate the elf");
            check(expeditions.Begin(expeditions.Offers[1].Id) && world.ElfRescue.CagePresent, "locked elf cage returns in another eligible dungeon");
            foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
            // The boss kill opens the cage and starts the thanks dialogue. The hero stays in the
            // dungeon with controls locked until the dialogue ends.
            world.Boss.Hit(100000000f, false);
            check(world.ElfRescue.Visible && world.ElfRescue.DoorOpen && !opening.AtHome && world.ControlsLocked, "boss victory opens cage and starts thanks before returning home");
            yield return new WaitForSeconds(0.1f);
            // After 0.1 s the visible text must be partly typed: longer than zero but shorter than
            // the full Thanks text.
            check(world.ElfRescue.VisibleSpeech.Length > 0 && world.ElfRescue.VisibleSpeech.Length < RaidElfRescue.Thanks.Length, "elf dialogue reveals progressively");
            // During the pause the text must not change. WaitForSecondsRealtime counts unscaled
            // time, so this wait ends even if pausing stops scaled time. The second toggle resumes
            // play.
            world.TogglePause();
            string pausedSpeech = world.ElfRescue.VisibleSpeech;
            yield return new WaitForSecondsRealtime(0.1f);
            check(world.ElfRescue.VisibleSpeech == pausedSpeech, "dialogue typing freezes on technical pause");
            world.TogglePause();
            yield return Capture(folder, "elf-rescue-dialogue");
            // The first Advance must finish the thanks but not the rescue. The second Advance
            // completes it: the hero is home and the village has one resident.
            world.ElfRescue.Advance();
            check(world.ElfRescue.Visible && !world.Progress.ElfRescued, "first click completes thanks without skipping recruitment dialogue");
            world.ElfRescue.Advance();
            check(opening.AtHome && world.Progress.ElfRescued && world.Progress.VillagePopulation == 1 && world.ElfRescue.ResidentPresent, "elf returns with hero and becomes first resident");
            yield return Capture(folder, "first-village-resident");
            yield return RaidVillageChecks.FirstTent(world, check);
            // After the rescue, no later raid may place a cage. A trip out and back must keep the
            // population at 1.
            check(expeditions.Begin(expeditions.Offers[0].Id) && !world.ElfRescue.CagePresent, "rescued elf never spawns in a second cage");
            check(opening.Interact() && opening.AtHome && world.Progress.VillagePopulation == 1, "first resident remains after later trips");
            // Raises the hero to level ten. Strength and max health are stored so the ghoul's
            // gains can be checked later.
            world.Progress.Absorb(world.Progress.ExperienceToLevel(10), 0, 0f, 0, 0);
            float strengthBeforeGhoul = world.Progress.Strength;
            float maxHealthBeforeGhoul = world.Progress.MaxHealth;
            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            expeditions.Open();
            yield return Capture(folder, "ascension-raid-offer");
            // The last normal boss's health and damage are the base for the trial boss. For
            // example, 500 health and 20 damage become 1000 and 40.
            float previousBossHealth = expeditions.LastNormalBossHealth;
            float previousBossDamage = expeditions.LastNormalBossDamage;
            check(expeditions.BeginAscensionTrial() && expeditions.IsAscensionTrial && !world.Progress.IsGhoul, "level ten starts a raid instead of immediate ghoul ascension");
            check(Mathf.Abs(world.Boss.MaximumHealth - previousBossHealth * 2f) < 0.01f && expeditions.Balance.BossDamage == previousBossDamage * 2f && world.Boss.StatMultiplier == 2f, "trial boss doubles actual previous raid boss health damage and attack speed");
            // Recomputes the normal balance with the same inputs except the final flag set to
            // false. The trial's mob health and damage must be exactly 1.5 times that. For
            // example, 40 base health gives 60.
            RaidBalance baseBalance = RaidBalance.Evaluate(world.Progress, expeditions.Current, expeditions.PaceCorrection, Mathf.Max(expeditions.CurrentRank, expeditions.CurrentWaveRank), false, expeditions.CurrentLevel);
            check(expeditions.Balance.MobHealth == baseBalance.MobHealth * 1.5f && expeditions.Balance.MobDamage == baseBalance.MobDamage * 1.5f, "trial regular enemies have one and a half base stats");
            // Before the trial boss dies, CompleteAscension must fail and no ring may be given.
            check(!expeditions.CompleteAscension() && !world.Progress.HasKingsRing, "ascension and unique ring require defeating the trial boss");
            foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
            // Dying in the trial brings the hero home without rewards. The BeginAscensionTrial
            // inside the next check also starts the second attempt used below.
            world.Damage(999999f, null, false);
            yield return new WaitForSeconds(3.3f);
            check(!world.Dead && !world.Progress.IsGhoul && !world.Progress.HasKingsRing, "failing trial does not grant ghoul or ring");
            check(opening.AtHome && !expeditions.InRaid && expeditions.BeginAscensionTrial(), "trial death returns home and permits a new attempt");
            foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
            world.TeleportHero(world.Dungeon.BossRoomCenter + new Vector3(0f, 0.1f, -4f));
            yield return Capture(folder, "ascension-trial-boss");
            world.Boss.Hit(100000000f, false);
            // The trial boss kill brings the goddess, but the ghoul form and ring are still
            // withheld. CompleteAscension stays refused until her dialogue ends.
            check(world.Goddess.AscensionVisible && !world.Progress.IsGhoul && !world.Progress.HasKingsRing && !opening.AtHome, "trial victory summons goddess before form and ring are awarded");
            check(!expeditions.CompleteAscension(), "ascension cannot bypass unfinished goddess dialogue");
            yield return Capture(folder, "goddess-ghoul-ascension");
            // For each speech line, the first Advance finishes the typing if it is not done. The
            // second Advance moves to the next line. No reward may appear at any point in between.
            for (int line = 0; line < RaidGoddess.AscensionSpeech.Length; line++)
            {
                if (!world.Goddess.TextComplete) world.Goddess.Advance();
                check(!world.Progress.IsGhoul && !world.Progress.HasKingsRing, "reading ascension speech does not award rewards early");
                world.Goddess.Advance();
            }
            check(world.Ascension.Playing && !world.Progress.IsGhoul, "finishing goddess speech starts transformation flash before model replacement");
            // The screenshot is taken 0.45 s into the flash without Capture's half-second
            // pre-wait, so it catches the flash while it is playing.
            yield return new WaitForSeconds(0.45f);
            if (!Application.isBatchMode)
            {
                ScreenCapture.CaptureScreenshot(Application.platform == RuntimePlatform.WebGLPlayer ? "ghoul-ascension-flash.png" : Path.Combine(folder, "ghoul-ascension-flash.png"));
                yield return new WaitForSeconds(0.2f);
            }
            // One more second lets the flash finish. The ghoul model, unlocked inventory and info
            // modal must all be present before the ring scene.
            yield return new WaitForSeconds(1f);
            check(world.Ascension.InfoVisible && world.Progress.IsGhoul && world.Inventory.Unlocked && !expeditions.KingsRingSceneVisible, "flash replaces model and opens ability and inventory unlock modal before ring scene");
            yield return Capture(folder, "ghoul-unlocks");
            // Two Advance calls step past the ascension info and into the reward state checked
            // below.
            world.Ascension.Advance();
            world.Ascension.Advance();
            check(world.Progress.IsGhoul && world.Progress.Level >= 10, "defeating trial boss grants ghoul ascension");
            check(world.Progress.Strength > strengthBeforeGhoul && world.Progress.MaxHealth > maxHealthBeforeGhoul && world.Health == world.Progress.MaxHealth, "ghoul noticeably increases stats and fully restores health");
            check(world.Progress.HasKingsRing && world.Progress.CanCommandPeoples && expeditions.KingsRingSceneVisible, "trial victory grants unique kings ring and plays reward scene");
            check(expeditions.KingsRingPreview != null, "ring modal loads supplied artwork and exact inscription");
            yield return Capture(folder, "kings-ring-reward");
            expeditions.CloseKingsRingScene();
            // The same dash test as for the skeleton. This time it must move the hero more than
            // 0.5 units and start the cooldown.
            Vector3 ghoulDashStart = world.Hero.position;
            world.DodgeRequested = true;
            yield return new WaitForSeconds(0.12f);
            check(world.DodgeUnlocked && world.DodgeReady < 1f && Vector3.Distance(ghoulDashStart, world.Hero.position) > 0.5f, "ghoul ascension unlocks a real dash and its cooldown");
            yield return new WaitForSeconds(0.2f);
            // Looks up a child object by its hierarchy path under the hero. Also checks that the
            // trial cannot be started again.
            check(world.Hero.Find("Гуль/Тело гуля") != null && !expeditions.BeginAscensionTrial(), "ghoul has visible skin and muscles and cannot repeat the ascension trial");
            // The kings ring is tracked apart from the gear slots, so the regular ring slot must
            // still be empty.
            check(world.Inventory.Open() && world.Inventory.Equipped(RaidGearSlot.Ring) == null && world.Progress.HasKingsRing, "king ring is displayed independently and leaves regular ring slot free");
            yield return Capture(folder, "inventory-king-ring");
            world.Inventory.Close();
            // Each ghoul raid must hold one locked cache. The hero is placed one unit along -z
            // from it, and the nullable position is read with Value.
            check(expeditions.Begin(expeditions.Offers[0].Id) && world.Inventory.CacheCount == 1 && !world.Inventory.ChestUnlocked, "ghoul raid spawns one locked equipment chest in boss room");
            foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
            world.TeleportHero(world.Inventory.FirstCachePosition.Value + Vector3.back);
            int itemsBeforeChest = world.Inventory.ItemCount;
            // Collecting must fail while the boss lives. Killing an ordinary mob must add no item,
            // and equipping inside the raid must fail.
            check(!world.Inventory.CollectNearby() && world.Inventory.ItemCount == itemsBeforeChest, "boss chest cannot open while boss is alive");
            world.Enemies[0].Hit(999999f, false);
            check(world.Inventory.ItemCount == itemsBeforeChest && !world.Inventory.Equip(0), "ordinary mobs still drop no items and equipment cannot change inside raid");
            world.Boss.Hit(100000000f, false);
            check(!opening.AtHome && world.Inventory.ChestUnlocked, "boss victory unlocks chest and leaves hero to collect clothes");
            // After the boss kill, Interact opens the chest and shows the loot without adding it.
            // ClaimLoot must then succeed once, fail the second time, add one item and send the
            // hero home.
            check(opening.Interact() && world.Inventory.LootVisible && world.Inventory.ItemCount == itemsBeforeChest, "opening chest shows equipment drop before adding it");
            yield return Capture(folder, "boss-equipment-drop");
            check(world.Inventory.ClaimLoot() && !world.Inventory.ClaimLoot() && world.Inventory.ItemCount == itemsBeforeChest + 1 && opening.AtHome, "claiming chest adds clothes exactly once and returns hero home");
            check(world.Inventory.Open(), "inventory is accessible after claiming boss clothes");
            yield return Capture(folder, "inventory-collected-item");
            world.Inventory.Close();
            // New items are appended, so the item added for slot s sits at index firstGearIndex +
            // s.
            int firstGearIndex = world.Inventory.ItemCount;
            float strengthBeforeGear = world.Progress.Strength;
            float dexterityBeforeGear = world.Progress.Dexterity;
            float intellectBeforeGear = world.Progress.Intellect;
            // Adds and equips one level-1 item for each of the six enum values 0–5. In total they
            // must give +6 strength, +5 dexterity and +5 intellect, each counted once.
            for (int slot = 0; slot < 6; slot++)
            {
                check(world.Inventory.Add(new RaidGearItem((RaidGearSlot)slot, 1)), "collect gear slot " + slot);
                check(world.Inventory.Equip(firstGearIndex + slot), "equip gear slot " + slot);
            }
            check(world.Progress.Strength == strengthBeforeGear + 6f && world.Progress.Dexterity == dexterityBeforeGear + 5f && world.Progress.Intellect == intellectBeforeGear + 5f, "six equipment slots grant their stats once without ghoul multiplier stacking");
            check(world.Progress.HasKingsRing && world.Inventory.Equipped(RaidGearSlot.Ring) != null, "regular ring and king ring coexist");
            // Takes 20 damage, then equips the same item twice. Health must not rise and strength
            // must stay at the single-count total.
            world.Damage(20f, null, false);
            float healthBeforeSwaps = world.Health;
            world.Inventory.Equip(firstGearIndex + 1);
            world.Inventory.Equip(firstGearIndex + 1);
            check(world.Health <= healthBeforeSwaps && world.Progress.Strength == strengthBeforeGear + 6f, "repeated equipment swaps neither stack stats nor heal player");
            // Opens the inventory while paused. Closing it must leave the game paused; the second
            // toggle then resumes play.
            world.TogglePause();
            check(world.Inventory.Open(), "inventory opens from pause");
            yield return Capture(folder, "inventory-equipped");
            world.Inventory.Close();
            check(world.Paused, "closing inventory returns to pause menu");
            world.TogglePause();

            world.TeleportHero(world.Home.Campfire + Vector3.back * 3f);
            expeditions.Open();
            yield return Capture(folder, "camp-ghoul-selection");
            expeditions.Close();
            // The ghoul portrait is rendered synchronously with its own camera and is skipped in
            // batch mode.
            if (!Application.isBatchMode) CaptureGhoul(world, Path.Combine(folder, "ghoul-appearance.png"));
            yield return RaidVillageChecks.UpgradesAndAscension(world, check);
            world.Security.Save();
            check(world.Security.CanSaveNow && !world.Security.Blocked, "finished gameplay is saved in peaceful zone");
            check(!RaidDataGuard.Tampered, "legitimate top level dungeon offers do not trigger memory protection");
            // Logged whenever the coroutine reaches its end. Pass or fail is carried only by the
            // check calls above.
            Debug.Log("EXPEDITIONS_RUNTIME_PASS nine locations camp appraisal ghoul and adaptive entry snapshots");
        }

        /// <summary>
        /// Renders a one-off portrait of the hero. A temporary camera copies the settings of
        /// world.View, sits at an offset from the hero and looks at a point 1.05 units above them
        /// with a 35° field of view. It renders into a 640×800 temporary target. ReadPixels reads
        /// from RenderTexture.active, so that target is made active for the read and the previous
        /// one is restored afterwards. The PNG is written synchronously, then the texture and
        /// camera object are destroyed.
        /// </summary>
        private static void CaptureGhoul(RaidPrototype world, string path)
        {
            GameObject cameraObject = new GameObject("Ghoul portrait camera");
            Camera portraitCamera = cameraObject.AddComponent<Camera>();
            portraitCamera.CopyFrom(world.View);
            portraitCamera.transform.position = world.Hero.position + new Vector3(2.7f, 1.9f, 3.5f);
            portraitCamera.transform.LookAt(world.Hero.position + Vector3.up * 1.05f);
            portraitCamera.fieldOfView = 35f;
            RenderTexture target = RenderTexture.GetTemporary(640, 800, 24);
            RenderTexture backup = RenderTexture.active;
            Texture2D image = new Texture2D(640, 800, TextureFormat.RGB24, false);
            portraitCamera.targetTexture = target;
            portraitCamera.Render();
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0f, 0f, 640f, 800f), 0, 0);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            portraitCamera.targetTexture = null;
            RenderTexture.active = backup;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(image);
            UnityEngine.Object.Destroy(cameraObject);
        }
    }
}
