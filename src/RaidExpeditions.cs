/*
 * Runs the campfire expedition loop. It rolls three location offers with boss, wave and attack
 * ranks and lets the player pick one in an immediate-mode selector. It then builds a seeded
 * dungeon under a fresh root and hands it to the shared RaidPrototype world. Initialize must run
 * before anything else, because almost every member reads world. Begin tears down the previous
 * raid root and its materials, evaluates a RaidBalance, spawns enemies and a boss, and sets
 * InRaid. RecordKill and Update accumulate kills, experience and time, and Park ends the raid,
 * settles a victory once per raid sequence, retunes pace and rerolls offers only after a marked
 * victory. Capture and Restore carry the offer rolls and the last normal raid's snapshot through a
 * RaidSessionData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidExpeditions : MonoBehaviour
    {
        private RaidPrototype world;
        private Transform originalRoot;
        private Transform currentRoot;
        /// <summary>
        /// Incremented once per Begin. Park compares it with processedRaid so the settlement return
        /// for a raid is granted at most once, even if Park runs again.
        /// </summary>
        private readonly RaidProtectedInt raidSequence = new RaidProtectedInt(0);
        /// <summary>
        /// Holds the raidSequence value whose victory has already been settled. Saved and restored
        /// with it, so the once-only rule survives a reload.
        /// </summary>
        private readonly RaidProtectedInt processedRaid = new RaidProtectedInt(0);
        /// <summary>
        /// Raised before each seed is built, so two raids started in the same millisecond still get
        /// different layouts.
        /// </summary>
        private int trip;
        /// <summary>
        /// Advances only after a victory. Modulo 3 it picks both the rotation of offered locations
        /// and whether the third slot is Unbearable.
        /// </summary>
        private int offerCycle;
        private bool victoryPending;
        /// <summary>
        /// Village population at departure. Park asks the settlement to process the work order only
        /// when this was above zero.
        /// </summary>
        private int workersAtDeparture;
        private RaidWorkOrder workOrder;
        /// <summary>
        /// True only while BeginAscensionTrial is inside its call to Begin. The finally block there
        /// clears it whatever Begin does.
        /// </summary>
        private bool trialPending;
        /// <summary>
        /// Snapshot of the last non-trial raid. Trials reuse its location, ranks and balance, and
        /// Capture saves it.
        /// </summary>
        private RaidLocation lastNormalLocation;
        private RaidBalance lastNormalBalance;
        /// <summary>
        /// These ranks default to 1, so a trial started before any normal raid still has valid
        /// boss, wave and attack ranks.
        /// </summary>
        private int lastNormalRank = 1;
        private int lastNormalWaveRank = 1;
        private int lastNormalAttackRank = 1;
        private GameObject rewardRing;
        private Mesh rewardMesh;
        private Material rewardGold;
        private Material rewardGem;
        /// <summary>
        /// Pace measurement for the current raid. Begin resets these three values, Update and
        /// RecordKill grow them, and Park reads them.
        /// </summary>
        private float raidSeconds;
        private float normalizedExperience;
        private int raidKills;
        /// <summary>
        /// Every material made by Mat for the current dungeon. The next Begin destroys them all and
        /// clears the list.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Parallel to Offers and rebuilt by UpdateOfferLevels. Assessment reads the dungeon level
        /// from it.
        /// </summary>
        private RaidBalance[] offerBalances;
        private bool skillMenu;
        /// <summary>
        /// Set when the skill page was opened on its own through OpenSkills. Update then skips the
        /// campfire distance check, and the page's last button closes the whole selector instead of
        /// returning to the location cards.
        /// </summary>
        private bool skillsStandalone;
        private GUIStyle heading, body, button;
        public float LastNormalBossHealth { get; private set; }
        public float LastNormalBossDamage { get; private set; }
        public bool IsAscensionTrial { get; private set; }
        public int TrialTier { get; private set; }
        public bool KingsRingSceneVisible { get; private set; }
        public Texture2D KingsRingPreview { get; private set; }
        public float LastEstimatedLevelSeconds { get; private set; }
        public bool SelectorVisible { get; private set; }
        public bool InRaid { get; private set; }
        public RaidLocation Current { get; private set; }
        public RaidBalance Balance { get; private set; }
        public int[] OfferRanks { get; private set; }
        public int[] OfferWaveRanks { get; private set; }
        public int[] OfferAttackRanks { get; private set; }
        public int[] OfferLevels { get; private set; }
        public RaidDifficulty[] OfferDifficulties { get; private set; }
        /// <summary>
        /// Opens the selector straight on the skill page, without the campfire distance and
        /// appraisal checks that Open applies. It is refused away from home, while the campfire is
        /// blocked, or when paused, dead or locked.
        /// </summary>
        public bool OpenSkills()
        {
            if (!world.Opening.AtHome || world.Goddess.CampfireBlocked || world.Paused || world.Dead ||
                world.ControlsLocked)
                return false;
            SelectorVisible = true;
            skillMenu = true;
            skillsStandalone = true;
            return true;
        }

        public bool SkillMenuVisible => SelectorVisible && skillMenu;

        /// <summary>
        /// Switches to the skill page only if the selector is already open. Otherwise it does
        /// nothing.
        /// </summary>
        public void ShowSkills()
        {
            if (SelectorVisible)
                skillMenu = true;
        }

        /// <summary>
        /// Reports 1 until the first Begin assigns Balance.
        /// </summary>
        public int CurrentLevel => Balance == null ? 1 : Balance.DungeonLevel;
        public int Seed { get; private set; }
        /// <summary>
        /// Multiplier passed to every RaidBalance.Evaluate. It starts at 1 and is only changed by
        /// Park after a long enough raid.
        /// </summary>
        public float PaceCorrection { get; private set; } = 1f;
        public int CurrentRank { get; private set; } = 1;
        public int CurrentWaveRank { get; private set; } = 1;
        public RaidEnemy StartingBoss { get; private set; }
        public RaidLocation[] Offers { get; private set; }
        public string LastReward { get; set; } = "";

        public void Initialize(RaidPrototype raid)
        {
            world = raid;
            RefreshOffers();
        }

        /// <summary>
        /// Needs at least nine entries in RaidLocation.All, since the third offer reads index 6
        /// plus the shift. Example: offerCycle 4 gives shift 1, so the offers are All[1], All[4]
        /// and All[7], and 4 % 3 is 1, so the third slot is Hard.
        /// </summary>
        private void RefreshOffers()
        {
            int shift = offerCycle % 3;
            Offers = new[] { RaidLocation.All[shift], RaidLocation.All[3 + shift], RaidLocation.All[6 + shift] };
            // Seeded from the tick count, so rolls differ between sessions for the same cycle.
            // Restore therefore overwrites them with saved ranks when it has any.
            var rollRandom = new System.Random(Environment.TickCount ^ (offerCycle * 104729));
            OfferRanks = new int[3];
            OfferWaveRanks = new int[3];
            OfferAttackRanks = new int[3];
            // The third slot is Unbearable only on every third cycle (offerCycle % 3 == 2), and Hard
            // otherwise. The first two slots are always Easy and Medium.
            OfferDifficulties = new[]
            {
                RaidDifficulty.Easy,
                RaidDifficulty.Medium,
                offerCycle % 3 == 2 ? RaidDifficulty.Unbearable : RaidDifficulty.Hard
            };
            for (int i = 0; i < 3; i++)
            {
                // Each offer draws three doubles in a fixed order: boss rank, wave rank, then
                // attack rank. Reordering these calls changes which roll feeds which rank.
                OfferRanks[i] = world.Progress.RollBossRank(Offers[i], (float)rollRandom.NextDouble());
                OfferWaveRanks[i] = world.Progress.RollWaveRank((float)rollRandom.NextDouble());
                OfferAttackRanks[i] = world.Progress.RollAttackRank((float)rollRandom.NextDouble());
                Debug.Log("BOSS_APPEARANCE_ROLL location=" + Offers[i].Id + " primary_rank=" + OfferRanks[i] +
                          " wave_rank=" + OfferWaveRanks[i] + " stronger_primary_percent=" +
                          (world.Progress.NextSkillChance(Offers[i].Talent) * 100f)
                              .ToString("0.####", CultureInfo.InvariantCulture));
            }

            // Levels and balances depend on the freshly rolled ranks, so they must be rebuilt
            // after every reroll.
            UpdateOfferLevels();
        }

        public void RefreshAfterIntro()
        {
            RefreshOffers();
        }

        /// <summary>
        /// Recomputes each offer's dungeon level from the current progress level and the slot's
        /// difficulty. The balance uses the larger of the boss and wave rank. Open and Park also
        /// call this, so cards reflect any level gained since the roll.
        /// </summary>
        private void UpdateOfferLevels()
        {
            OfferLevels = new int[3];
            offerBalances = new RaidBalance[3];
            for (int i = 0; i < 3; i++)
            {
                OfferLevels[i] = RaidDifficulties.Level(world.Progress.Level, OfferDifficulties[i]);
                offerBalances[i] = RaidBalance.Evaluate(world.Progress, Offers[i], PaceCorrection,
                    Mathf.Max(OfferRanks[i], OfferWaveRanks[i]), false, OfferLevels[i]);
            }
        }

        /// <summary>
        /// Matches offers by Id and falls back to slot 0 when the location is not offered. Callers
        /// then read the first slot's data instead of failing on an index.
        /// </summary>
        private int OfferIndex(RaidLocation location)
        {
            for (int i = 0; i < Offers.Length; i++)
                if (Offers[i].Id == location.Id)
                    return i;
            return 0;
        }

        /// <summary>
        /// Only records a victory while a raid runs and its boss exists and is dead. Park consumes
        /// the flag.
        /// </summary>
        public void MarkVictory()
        {
            if (InRaid && world.Boss != null && !world.Boss.Alive)
                victoryPending = true;
        }

        /// <summary>
        /// Matches by Id and returns 1 for a location not currently offered. WaveRankFor follows
        /// the same rule.
        /// </summary>
        public int RankFor(RaidLocation location)
        {
            for (int i = 0; i < Offers.Length; i++)
                if (Offers[i].Id == location.Id)
                    return OfferRanks[i];
            return 1;
        }

        public int WaveRankFor(RaidLocation location)
        {
            for (int i = 0; i < Offers.Length; i++)
                if (Offers[i].Id == location.Id)
                    return OfferWaveRanks[i];
            return 1;
        }

        /// <summary>
        /// Requires appraisal, home, no pause or death, and the hero within 5 units of the
        /// campfire. Update closes the selector only beyond 6 units, so small steps at the edge do
        /// not make it flicker.
        /// </summary>
        public bool Open()
        {
            if (world.Goddess.CampfireBlocked)
                return false;
            if (KingsRingSceneVisible || !world.Opening.AtHome || world.Opening.AppraisalVisible ||
                !world.Progress.HasAppraisal || world.Paused || world.Dead ||
                Vector3.Distance(world.Hero.position, world.Home.Campfire) >= 5f)
                return false;
            // Refreshes levels because the progress level may have risen since the offers were
            // rolled.
            UpdateOfferLevels();
            skillMenu = false;
            skillsStandalone = false;
            SelectorVisible = true;
            return true;
        }

        public void Close()
        {
            SelectorVisible = false;
        }

        /// <summary>
        /// Runs once, guarded by originalRoot. It records the starting boss and moves every world
        /// child except the hero, the home and the new root under a disabled root. Passing true to
        /// SetParent keeps world positions.
        /// </summary>
        private void CaptureInitialDungeon()
        {
            if (originalRoot != null)
                return;
            StartingBoss = world.Boss;
            originalRoot = new GameObject("Стартовое подземелье — завершено").transform;
            originalRoot.SetParent(world.transform, false);
            // Children are copied into a list first, because reparenting while enumerating
            // world.transform would change the collection being walked.
            var children = new List<Transform>();
            foreach (Transform child in world.transform)
                children.Add(child);
            foreach (Transform child in children)
            {
                if (child == world.Hero || child == world.Home.transform || child == originalRoot)
                    continue;
                child.SetParent(originalRoot, true);
            }

            originalRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every material made here is tracked in ownedMaterials, so the next Begin can destroy it.
        /// </summary>
        private Material Mat(string name, Color color)
        {
            Material m = new Material(world.SurfaceShader) { name = name, color = color };
            m.SetFloat("_Glossiness", .08f);
            ownedMaterials.Add(m);
            return m;
        }

        /// <summary>
        /// Accepts only an id among the current offers; an ascension trial passes the first offer's
        /// id to get through this check. It returns false without side effects when any gate fails,
        /// and saves before changing anything.
        /// </summary>
        public bool Begin(int id)
        {
            if (InRaid) return false;
            if (world.Goddess.CampfireBlocked) return false;
            if (KingsRingSceneVisible || !world.Opening.AtHome || !world.Progress.HasAppraisal || id < 0 ||
                id >= RaidLocation.All.Length || world.Paused || world.Dead) return false;
            bool valid = false;
            foreach (var o in Offers)
                valid |= o.Id == id;
            if (!valid) return false;
            world.Security?.Save();
            CaptureInitialDungeon();
            // Tears down the previous raid: it deactivates the root and destroys only meshes named
            // after their own game object. It then destroys the root and finally the tracked
            // materials.
            if (currentRoot != null)
            {
                currentRoot.gameObject.SetActive(false);
                MeshFilter[] oldMeshes = currentRoot.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < oldMeshes.Length; i++)
                {
                    MeshFilter filter = oldMeshes[i];
                    if (filter.sharedMesh != null && filter.sharedMesh.name == filter.gameObject.name)
                        Destroy(filter.sharedMesh);
                }
                Destroy(currentRoot.gameObject);
                foreach (Material material in ownedMaterials) Destroy(material);
                ownedMaterials.Clear();
            }

            IsAscensionTrial = trialPending;
            // Tier 2 when the hero is already a ghoul, tier 1 for a first trial, 0 for a normal
            // raid.
            TrialTier = IsAscensionTrial ? (world.Progress.IsGhoul ? 2 : 1) : 0;
            Current = IsAscensionTrial ? RaidLocation.ForTrial(lastNormalLocation) : RaidLocation.All[id];
            world.Progress.SetLevelLimit(int.MaxValue);
            CurrentRank = IsAscensionTrial ? lastNormalRank : RankFor(Current);
            CurrentWaveRank = IsAscensionTrial ? lastNormalWaveRank : WaveRankFor(Current);
            // Trials get at least 10, or 25 at tier 2, and otherwise the last normal level.
            // Example: tier 2 after a level 18 raid gives max(25, 18) = 25, and tier 1 with no
            // earlier raid gives 10.
            int dungeonLevel = IsAscensionTrial
                ? Mathf.Max(TrialTier == 2 ? 25 : 10, lastNormalBalance != null ? lastNormalBalance.DungeonLevel : 10)
                : OfferLevels[OfferIndex(Current)];
            Balance = RaidBalance.Evaluate(world.Progress, Current, PaceCorrection,
                Mathf.Max(CurrentRank, CurrentWaveRank), IsAscensionTrial, dungeonLevel);
            if (IsAscensionTrial)
            {
                // Overrides the evaluated boss stats with double the last normal raid's. With no
                // earlier raid the fallbacks give 1300 health and 36 damage.
                Balance.BossHealth = (lastNormalBalance != null ? lastNormalBalance.BossHealth : 650f) * 2f;
                Balance.BossDamage = (lastNormalBalance != null ? lastNormalBalance.BossDamage : 18f) * 2f;
            }
            // Mixes the tick count with the incremented trip and the chosen id, so repeated starts
            // of the same location still get different layouts.
            Seed = Environment.TickCount ^ (++trip * 7919) ^ (id * 104729);
            RaidDungeonLayout layout = new RaidDungeonLayout(Seed);
            currentRoot = new GameObject(Current.Name).transform;
            currentRoot.SetParent(world.transform, false);
            Material roomMat = Mat(Current.Name + " — камень", Current.Color);
            Material floorMat = Mat("Тёмный камень", Current.Color * .62f);
            Material wallMat = Mat("Кромка", Color.Lerp(Current.Color, Color.white, .12f));
            GameObject backgroundFloor = world.Shape("Опора случайного подземелья", PrimitiveType.Cube, currentRoot,
                new Vector3(0, -.4f, 0), new Vector3(122, .7f, 102), floorMat, true);
            // Adds a collider only when the shape lacks one, so the hero always has ground under
            // the whole dungeon footprint.
            if (backgroundFloor.GetComponent<BoxCollider>() == null)
                backgroundFloor.AddComponent<BoxCollider>();
            layout.BuildGeometry(currentRoot, roomMat, Mat("Старый пол", Current.Color * .88f), floorMat, wallMat);
            Material woodMat = Mat("Древко", new Color(.24f, .16f, .10f));
            Material boneMat = Mat("Кость", new Color(.76f, .73f, .61f));
            Material clothMat = Mat("Одежда", Color.Lerp(Current.Color, new Color(.47f, .16f, .13f), .5f));
            Material flameMat = Mat("Пламя", new Color(1f, .47f, .13f));
            flameMat.EnableKeyword("_EMISSION");
            flameMat.SetColor("_EmissionColor", new Color(1f, .30f, .06f) * 2f);
            var enemies = new List<RaidEnemy>();
            // Rooms 0, 3, 6 and so on get a brazier, flame and point light. Enemies go in every
            // room except the start room 0 and the boss room.
            for (int i = 0; i < layout.Rooms.Count; i++)
            {
                Vector3 roomCenter = layout.ToWorld(layout.Rooms[i]);
                if (i % 3 == 0)
                {
                    world.Shape("Жаровня", PrimitiveType.Cylinder, currentRoot, roomCenter + new Vector3(-3, .65f, 3),
                        new Vector3(.6f, .65f, .6f), woodMat, false);
                    world.Shape("Пламя", PrimitiveType.Sphere, currentRoot, roomCenter + new Vector3(-3, 1.6f, 3),
                        new Vector3(.4f, .7f, .4f), flameMat, false);
                    Light light = new GameObject("Свет подземелья").AddComponent<Light>();
                    light.transform.SetParent(currentRoot, false); light.transform.position = roomCenter + new Vector3(-3, 2.5f, 3);
                    light.type = LightType.Point; light.range = 17f; light.intensity = 2f;
                    light.color = new Color(1f, .61f, .28f);
                }
                if (i == 0 || i == RaidDungeonLayout.BossRoomIndex) continue;
                // Three enemies per room at x offsets −2, 0 and 2, with z alternating +1, −1, +1.
                // Only the third one gets true for the flag argument.
                for (int j = 0; j < 3; j++)
                {
                    RaidEnemy enemy = new GameObject("Противник").AddComponent<RaidEnemy>();
                    enemy.transform.SetParent(currentRoot, false);
                    enemy.Initialize(world, roomCenter + new Vector3((j - 1) * 2f, 0, j % 2 == 0 ? 1 : -1), j == 2, clothMat, woodMat, roomMat,
                        floorMat, boneMat, false, Current.Skeletons);
                    // Ordinary enemies are configured with ranks 1 and 1 and a 0 final argument.
                    // Only the boss gets the rolled ranks.
                    enemy.Configure(Current, Balance, 1, 1, 0);
                    enemies.Add(enemy);
                }
            }

            RaidEnemy boss = new GameObject(Current.BossName).AddComponent<RaidEnemy>();
            boss.transform.SetParent(currentRoot, false);
            boss.Initialize(world, layout.BossRoomCenter, true, clothMat, woodMat, roomMat, floorMat, boneMat, true,
                false);
            // Trials pass double the last normal stat multiplier, or 2 when there was none. Normal
            // raids pass 0.
            boss.Configure(Current, Balance, CurrentRank, CurrentWaveRank,
                IsAscensionTrial
                    ? (lastNormalBalance != null ? lastNormalBalance.StatMultiplier : 1f) * 2f
                    : 0f);
            enemies.Add(boss);
            // The attack rank is set after Configure and taken from the chosen offer's slot, or
            // from the last normal raid for a trial.
            boss.AttackRank = IsAscensionTrial ? lastNormalAttackRank : OfferAttackRanks[OfferIndex(Current)];
            // Only normal raids update the snapshot, so consecutive trials keep doubling the same
            // base instead of compounding.
            if (!IsAscensionTrial)
            {
                lastNormalLocation = Current;
                lastNormalBalance = Balance;
                lastNormalRank = CurrentRank;
                lastNormalWaveRank = CurrentWaveRank;
                lastNormalAttackRank = boss.AttackRank;
                LastNormalBossHealth = boss.MaximumHealth;
                LastNormalBossDamage = Balance.BossDamage;
            }

            world.Shape("Арена босса", PrimitiveType.Cylinder, currentRoot,
                layout.BossRoomCenter + Vector3.up * .025f, new Vector3(11f, .02f, 11f), clothMat, false);
            world.Shape("Выход из рейда", PrimitiveType.Cylinder, currentRoot, layout.Start + Vector3.up * .04f,
                new Vector3(3f, .03f, 3f), wallMat, false);
            world.ReplaceDungeon(layout, enemies, boss);
            // Pace counters are reset here, so Park measures only this raid.
            raidSeconds = 0f;
            normalizedExperience = 0f;
            raidKills = 0;
            LastReward = "";
            SelectorVisible = false;
            InRaid = true;
            // Marks a new raid that Park may settle once.
            raidSequence.Value++;
            workersAtDeparture = world.Progress.VillagePopulation;
            workOrder = world.Settlement.CreateWorkOrder();
            world.Abilities.ClearEffects();
            world.Progress.BeginRaidLoadout();
            world.Opening.StartExpedition();
            world.Home.Leave();
            world.IsFarmTerritory = true;
            // Pushes the just-built transforms into the physics scene before the hero is
            // teleported onto the new colliders.
            Physics.SyncTransforms();
            world.TeleportHero(layout.Start + Vector3.up * .1f);
            world.RestoreHealth();
            world.View.transform.position = world.Hero.position + new Vector3(0, 19f, -14f);
            world.GetComponent<RaidHud>().InvalidateMap();
            world.GetComponent<RaidHud>().ShowDungeonMap(false);
            world.Notify(Current.Name + " · Уровень " + CurrentLevel + ". У входа E — домой.");
            world.ElfRescue.EnsureCage();
            world.Inventory.BeginRaid();
            return true;
        }

        /// <summary>
        /// Ignored outside a raid. Experience is divided by the requirement, with a floor of 1
        /// against zero. Example: 30 of 120 adds 0.25.
        /// </summary>
        public void RecordKill(int experience, int required)
        {
            if (!InRaid)
                return;
            raidKills++;
            normalizedExperience += experience / (float)Mathf.Max(1, required);
        }

        /// <summary>
        /// Safe to call outside a raid, since it still clears inventory caches and rescue state.
        /// The settlement return needs a pending victory, an unsettled sequence and workers at
        /// departure.
        /// </summary>
        public void Park()
        {
            if (InRaid && victoryPending && raidSequence.Value > processedRaid.Value)
            {
                processedRaid.Value = raidSequence.Value;
                if (workersAtDeparture > 0)
                    world.Settlement.OnSuccessfulRaidReturn(workOrder);
            }

            world.Inventory.ClearCaches();
            world.ElfRescue.ClearRaid();

            // Pace is only retuned from raids of at least 60 seconds and 8 kills with positive
            // experience. Example: 300 seconds over 2.5 levels estimates 120 seconds per level.
            if (InRaid && raidSeconds >= 60f && raidKills >= 8 && normalizedExperience > 0f)
            {
                LastEstimatedLevelSeconds = raidSeconds / normalizedExperience;
                PaceCorrection = RaidBalance.AdjustPace(PaceCorrection, raidSeconds, normalizedExperience, raidKills);
            }

            InRaid = false;
            SelectorVisible = false;
            world.Abilities.ClearEffects();
            world.Progress.EndRaidLoadout();
            // The root is only deactivated here. The next Begin destroys it with its meshes and
            // materials.
            if (currentRoot != null)
                currentRoot.gameObject.SetActive(false);
            // A victory advances the cycle and rerolls offers. Any other return keeps the same
            // offers and only refreshes their levels.
            if (victoryPending)
            {
                victoryPending = false;
                ++offerCycle;
                RefreshOffers();
            }
            else
            {
                UpdateOfferLevels();
            }

            IsAscensionTrial = false;
        }

        /// <summary>
        /// If a higher ascension is available but not yet invited, it hands itself to the
        /// invitation as a callback and returns that call's result. Once invited, the callback
        /// reaches the trial start.
        /// </summary>
        public bool BeginAscensionTrial()
        {
            if (!world.Opening.AtHome || (!world.Progress.CanAscendGhoul && !world.Progress.CanAscendHigher) ||
                KingsRingSceneVisible)
                return false;
            if (world.Progress.CanAscendHigher && !world.Goddess.HigherTrialInvited)
                return world.Goddess.InviteHigherTrial(() => BeginAscensionTrial());
            world.Goddess.ResetAscensionApproval();
            // The flag is visible to Begin only for this call. The finally block clears it even
            // when Begin returns false or throws.
            trialPending = true;
            try
            {
                return Begin(Offers[0].Id);
            }
            finally
            {
                trialPending = false;
            }
        }

        /// <summary>
        /// Each condition must hold before AscendGhoul runs, since it is evaluated last and the ||
        /// chain short-circuits.
        /// </summary>
        public bool CompleteAscension()
        {
            if (!IsAscensionTrial || !world.Ascension.Playing || !world.Goddess.AscensionApproved ||
                world.Goddess.Visible || world.Boss == null || world.Boss.Alive ||
                !world.Progress.AscendGhoul())
                return false;
            world.Progress.GrantKingsRing();
            world.ApplyGhoulAppearance();
            world.RestoreHealth();
            return true;
        }

        /// <summary>
        /// Same gate as CompleteAscension, but only for a tier 2 trial. AscendHigher receives the
        /// player's choice.
        /// </summary>
        public bool CompleteHigherAscension(int choice)
        {
            if (TrialTier != 2 || !IsAscensionTrial || !world.Ascension.Playing || !world.Goddess.AscensionApproved ||
                world.Goddess.Visible || world.Boss == null || world.Boss.Alive ||
                !world.Progress.AscendHigher(choice))
                return false;
            world.ApplyHigherAppearance();
            world.RestoreHealth();
            return true;
        }

        /// <summary>
        /// Builds a floating ring model under the home and loads its preview. Its mesh and two
        /// materials are kept in their own fields, not ownedMaterials, so CloseKingsRingScene can
        /// destroy them.
        /// </summary>
        public void ShowKingsRingScene()
        {
            if (!world.Progress.HasKingsRing || KingsRingSceneVisible)
                return;
            KingsRingSceneVisible = true;
            SelectorVisible = false;
            KingsRingPreview = Resources.Load<Texture2D>("WeaponPreviews/KingsRing");
            rewardRing = new GameObject("Перстень короля — награда");
            rewardRing.transform.SetParent(world.Home.transform, false);
            rewardRing.transform.position = world.Hero.position + new Vector3(-.7f, 1.65f, .25f);
            rewardGold = new Material(world.SurfaceShader) { name = "Тёмное серебро перстня", color = new Color(.32f, .30f, .28f) };
            rewardGold.SetFloat("_Metallic", .8f);
            rewardGold.SetFloat("_Glossiness", .7f);
            rewardGem = new Material(world.SurfaceShader)
                { name = "Королевский рубин", color = new Color(.65f, .025f, .07f) };
            rewardGem.SetFloat("_Glossiness", .85f);
            rewardMesh = RingMesh();
            GameObject band = new GameObject("Золотой перстень");
            band.transform.SetParent(rewardRing.transform, false);
            band.AddComponent<MeshFilter>().sharedMesh = rewardMesh;
            band.AddComponent<MeshRenderer>().sharedMaterial = rewardGold;
            world.Shape("Рубин", PrimitiveType.Sphere, rewardRing.transform, new Vector3(0, .36f, 0),
                new Vector3(.23f, .22f, .17f), rewardGem, false);
            for (int i = -1; i <= 1; i++)
                world.Shape("Зубец короны", PrimitiveType.Cube, rewardRing.transform,
                    new Vector3(i * .14f, .43f, 0), new Vector3(.055f, i == 0 ? .19f : .14f, .12f), rewardGold, false);
        }

        /// <summary>
        /// Destroys whatever the scene created and resets the camera field of view, angle and
        /// offset behind the hero.
        /// </summary>
        public void CloseKingsRingScene()
        {
            KingsRingSceneVisible = false;
            if (rewardRing != null) Destroy(rewardRing);
            if (rewardMesh != null) Destroy(rewardMesh);
            if (rewardGold != null) Destroy(rewardGold);
            if (rewardGem != null) Destroy(rewardGem);
            if (world.View != null)
            {
                world.View.fieldOfView = 55f;
                world.View.transform.rotation = Quaternion.Euler(53f, 0f, 0f);
                world.View.transform.position = world.Hero.position + new Vector3(0, 28f, -21f);
            }
        }

        /// <summary>
        /// Builds a torus lying in the local XY plane: 40 steps around the ring and 10 around the
        /// tube, major radius 0.33, tube radius 0.065. The seam vertices are duplicated, giving 41
        /// × 11 = 451 vertices and 40 × 10 × 2 = 800 triangles.
        /// </summary>
        private static Mesh RingMesh()
        {
            const int d = 40, s = 10;
            var vertices = new Vector3[(d + 1) * (s + 1)];
            var triangles = new List<int>();
            for (int i = 0; i <= d; i++)
                for (int j = 0; j <= s; j++)
                {
                    float u = i * Mathf.PI * 2f / d, v = j * Mathf.PI * 2f / s;
                    float r = .33f + .065f * Mathf.Cos(v);
                    vertices[i * (s + 1) + j] = new Vector3(r * Mathf.Cos(u), r * Mathf.Sin(u), .065f * Mathf.Sin(v));
                    if (i < d && j < s)
                    {
                        int current = i * (s + 1) + j, next = current + s + 1;
                        triangles.AddRange(new[] { current, next, current + 1, current + 1, next, next + 1 });
                    }
                }

            Mesh mesh = new Mesh { name = "Перстень короля", vertices = vertices };
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// The raid timer runs only while unpaused, alive and with controls unlocked, so menus and
        /// cinematics do not slow the measured pace.
        /// </summary>
        private void Update()
        {
            if (InRaid && !world.Paused && !world.Dead && !world.ControlsLocked)
                raidSeconds += Time.deltaTime;
            if (SelectorVisible && (!world.Opening.AtHome ||
                                    (!skillsStandalone && Vector3.Distance(world.Hero.position, world.Home.Campfire) > 6f)))
                SelectorVisible = false;
            // The ring bobs 0.08 units around its height and spins 25 degrees per second about
            // world up.
            if (KingsRingSceneVisible && rewardRing != null && !world.Paused)
            {
                rewardRing.transform.position = world.Hero.position + new Vector3(-.7f,
                    1.65f + Mathf.Sin(Time.time * 1.6f) * .08f, .25f);
                rewardRing.transform.Rotate(0, Time.deltaTime * 25f, 0, Space.World);
            }

        }

        /// <summary>
        /// Expects a currently offered location, because the balance comes from offerBalances via
        /// OfferIndex. The poison attack line is added only for location Id 1.
        /// </summary>
        public string Assessment(RaidLocation location)
        {
            if (!world.Progress.HasAppraisal)
                return "Навык распознания не изучен.";
            int rank = RankFor(location);
            int wave = WaveRankFor(location);
            RaidBalance balance = offerBalances[OfferIndex(location)];
            return "Уровень " + balance.DungeonLevel + "\nБосс: " + location.BossName +
                   "\n" + location.SkillName + " (" + (RaidSkills.IsActive(location.Talent) ? "акт." : "пасс.") +
                   "): " + location.PowerText(rank) + "\nВолна (акт.): " +
                   (RaidLocation.WavePower(wave) * 100f)
                   .ToString("0") + "%" + (location.Id == 1
                       ? "\nЯдовитый удар (атака): " +
                         (RaidSkills.PoisonPower(OfferAttackRanks[OfferIndex(location)]) * 100f).ToString("0") + "%"
                       : "");
        }

        /// <summary>
        /// Draws on a virtual 1440 × 810 canvas scaled to the screen, and restores the previous
        /// matrix on every path that set it. Styles are built lazily because GUI.skin is only
        /// usable inside OnGUI.
        /// </summary>
        private void OnGUI()
        {
            if (world != null && world.CinematicVisible)
                return;
            if (world != null && world.Security != null && world.Security.Visible)
                return;
            if ((!SelectorVisible && !KingsRingSceneVisible) || world.Paused)
                return;
            if (heading == null)
            {
                heading = new GUIStyle(GUI.skin.label)
                    { fontSize = 25, fontStyle = FontStyle.Bold, wordWrap = true };
                heading.normal.textColor = new Color(1f, .82f, .49f);
                body = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
                body.normal.textColor = new Color(.91f, .90f, .81f);
                button = new GUIStyle(GUI.skin.button) { fontSize = 21, wordWrap = true };
            }

            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f));
            // The ring scene takes priority and returns before the selector is drawn.
            if (KingsRingSceneVisible)
            {
                GUI.color = new Color(0f, 0f, 0f, .78f);
                GUI.DrawTexture(new Rect(0, 0, 1440, 810), Texture2D.whiteTexture);
                GUI.color = new Color(.035f, .03f, .03f, .99f);
                GUI.DrawTexture(new Rect(170, 80, 1100, 650), Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (KingsRingPreview != null)
                    GUI.DrawTexture(new Rect(195, 110, 515, 590), KingsRingPreview, ScaleMode.ScaleToFit, true);
                GUI.Label(new Rect(755, 140, 460, 65), "ПЕРСТЕНЬ КОРОЛЯ", heading);
                GUI.Label(new Rect(755, 215, 460, 60), "Получен уникальный предмет", body);
                GUIStyle inscription = new GUIStyle(body) { fontSize = 30 };
                GUI.Label(new Rect(755, 320, 460, 190), RaidProgress.KingsRingInscription, inscription);
                if (GUI.Button(new Rect(790, 595, 365, 60), "Продолжить", button))
                    CloseKingsRingScene();
                GUI.matrix = oldMatrix;
                return;
            }

            GUI.color = new Color(.01f, .02f, .025f, .75f);
            GUI.DrawTexture(new Rect(0, 0, 1440, 810), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.color = new Color(.025f, .04f, .035f, .99f);
            GUI.DrawTexture(new Rect(220, 110, 1000, 600), Texture2D.whiteTexture);
            GUI.color = Color.white;
            if (skillMenu)
            {
                DrawSkills();
                GUI.matrix = oldMatrix;
                return;
            }

            GUI.Label(new Rect(250, 125, 700, 45), "КОСТЁР · РАСПОЗНАНИЕ ЛОКАЦИЙ", heading);
            if (GUI.Button(new Rect(990, 125, 200, 45), "Умения " + world.Progress.ActiveSkillCount + " / 4", button))
                skillMenu = true;
            // Cards are 300 wide and spaced 315 apart. After a start, the loop stops drawing the
            // remaining cards for this frame.
            for (int i = 0; i < 3; i++)
            {
                RaidLocation location = Offers[i];
                float x = 250 + i * 315;
                GUI.color = new Color(.05f, .07f, .055f, 1f);
                GUI.DrawTexture(new Rect(x, 205, 300, 375), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUIStyle difficultyStyle = new GUIStyle(heading) { fontSize = 24 };
                difficultyStyle.normal.textColor = RaidDifficulties.Color(OfferDifficulties[i]);
                GUI.Label(new Rect(x + 12, 214, 276, 38), RaidDifficulties.Name(OfferDifficulties[i]), difficultyStyle);
                GUI.Label(new Rect(x + 12, 255, 276, 60), location.Name, heading);
                GUI.Label(new Rect(x + 12, 320, 276, 210), Assessment(location), body);
                if (GUI.Button(new Rect(x + 12, 525, 276, 45), "Начать вылазку", button))
                {
                    Begin(location.Id);
                    break;
                }
            }

            if ((world.Progress.CanAscendGhoul || world.Progress.CanAscendHigher) &&
                GUI.Button(new Rect(250, 595, 595, 55), "Рейд возвышения · Мобы ×1,5 · Босс ×2", button))
                BeginAscensionTrial();
            if (GUI.Button(new Rect(880, 595, 285, 55), "Отойти от костра", button))
                Close();
            if (world.Progress.HasKingsRing)
                GUI.Label(new Rect(250, 658, 900, 25), "Перстень короля · Получено право управлять народами",
                    body);

            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// An active skill's button is enabled only when the skill is learned, and it is either
        /// already selected or a free slot remains. The previous enabled state is restored after
        /// each button.
        /// </summary>
        private void DrawSkills()
        {
            GUI.Label(new Rect(250, 125, 900, 45), "УМЕНИЯ НА РЕЙД · " + world.Progress.ActiveSkillCount + " / 4 + АТАКА", heading);
            int learnedActive = 0;
            foreach (RaidTalent talent in RaidSkills.Active)
                if (world.Progress.HasTalent(talent)) learnedActive++;
            GUI.Label(new Rect(250, 177, 900, 35),
                learnedActive == 0
                    ? "Активных умений пока нет. Оценка первого босса работает у костра автоматически."
                    : "Нажмите «Выбрать»: умение появится на кнопке справа. Менять набор можно только в мирной зоне.",
                new GUIStyle(body) { fontSize = 17 });
            int row = 0;
            foreach (RaidTalent talent in RaidSkills.Active)
            {
                float y = 220 + row++ * 57;
                bool learned = world.Progress.HasTalent(talent);
                bool selected = world.Progress.IsActiveSelected(talent);
                GUI.Label(new Rect(250, y, 480, 29),
                    RaidSkills.Name(talent) + (learned ? " · " + RaidSkills.PowerText(world.Progress, talent) + (talent == RaidTalent.BloodFury ? " (ХП < 30%)" : "") : " · Не изучено"),
                    body);
                GUI.Label(new Rect(250, y + 25, 480, 26),
                    talent == RaidTalent.WardenShockwave ? "По области · Перезарядка 8 с" : "Действует " + RaidSkills.Duration(talent) + " с · Перезарядка " + RaidSkills.Cooldown(talent) + " с · Мана " + RaidSkills.ManaCost(talent),
                    new GUIStyle(body) { fontSize = 14 });
                bool previous = GUI.enabled;
                GUI.enabled = previous && learned && (selected || world.Progress.ActiveSkillCount < RaidSkills.ActiveLimit);
                if (GUI.Button(new Rect(745, y, 135, 43), selected ? "Убрать" : "Выбрать", button))
                    world.Progress.SelectActive(talent, !selected);
                GUI.enabled = previous;
            }

            GUI.Label(new Rect(915, 220, 270, 38), "ПАССИВНЫЕ", heading);
            GUI.Label(new Rect(915, 265, 270, 50), "Действуют постоянно и не занимают активные места.", body);
            int passiveRow = 0;
            foreach (RaidTalent talent in new[] { RaidTalent.Regrowth, RaidTalent.LifeSteal, RaidTalent.ManaSpring })
                GUI.Label(new Rect(915, 315 + passiveRow++ * 52, 270, 50),
                    RaidSkills.Name(talent) + " · " + (world.Progress.HasTalent(talent) ? RaidSkills.PowerText(world.Progress, talent) : "Не изучено"), body);
            GUI.Label(new Rect(915, 475, 270, 35),
                "Оценка · " + (world.Progress.HasAppraisal ? "Изучено" : "Не изучено"), body);
            GUI.Label(new Rect(915, 520, 270, 35), "ОБЫЧНАЯ АТАКА", new GUIStyle(heading) { fontSize = 22 });
            bool attackSkill = world.Progress.HasTalent(RaidTalent.AttackPoison);
            GUI.Label(new Rect(915, 558, 270, 60), "Ядовитый удар\n" + (attackSkill ? RaidSkills.PowerText(world.Progress, RaidTalent.AttackPoison) : "Не изучено"), body);
            bool attackPrevious = GUI.enabled;
            GUI.enabled = attackPrevious && attackSkill;
            if (GUI.Button(new Rect(915, 610, 270, 36),
                    world.Progress.PoisonAttackSelected ? "Убрать эффект" : "Поставить на атаку",
                    new GUIStyle(button) { fontSize = 18 }))
                world.Progress.SelectPoisonAttack(!world.Progress.PoisonAttackSelected);
            GUI.enabled = attackPrevious;
            // On the standalone page this closes the whole selector and returns at once. Otherwise
            // it goes back to the location cards.
            if (GUI.Button(new Rect(915, 655, 270, 40), skillsStandalone ? "Закрыть" : "К подземельям", new GUIStyle(button) { fontSize = 19 }))
            {
                if (skillsStandalone)
                {
                    Close();
                    return;
                }

                skillMenu = false;
            }
        }

        /// <summary>
        /// Arrays are cloned so later rerolls cannot change the saved data. A missing last location
        /// is stored as −1.
        /// </summary>
        public void Capture(RaidSessionData data)
        {
            data.raidSequence = raidSequence.Value;
            data.processedRaid = processedRaid.Value;
            data.offerCycle = offerCycle;
            data.offerRanks = (int[])OfferRanks.Clone();
            data.waveRanks = (int[])OfferWaveRanks.Clone();
            data.attackRanks = (int[])OfferAttackRanks.Clone();
            data.lastLocation = lastNormalLocation != null ? lastNormalLocation.Id : -1;
            data.lastDungeonLevel = lastNormalBalance != null ? lastNormalBalance.DungeonLevel : 0;
            data.lastBossHealth = LastNormalBossHealth;
            data.lastBossDamage = LastNormalBossDamage;
            data.lastStatMultiplier = lastNormalBalance != null ? lastNormalBalance.StatMultiplier : 1f;
            data.lastRank = lastNormalRank;
            data.lastWaveRank = lastNormalWaveRank;
            data.lastAttackRank = lastNormalAttackRank;
        }

        /// <summary>
        /// RefreshOffers runs first to rebuild Offers for the saved cycle. Saved ranks of length
        /// three then replace the fresh rolls, and levels are recomputed.
        /// </summary>
        public void Restore(RaidSessionData data)
        {
            raidSequence.Value = data.raidSequence;
            processedRaid.Value = data.processedRaid;
            offerCycle = data.offerCycle;
            RefreshOffers();
            if (data.lastLocation >= 0)
            {
                lastNormalLocation = RaidLocation.All[data.lastLocation];
                lastNormalRank = data.lastRank;
                lastNormalWaveRank = data.lastWaveRank;
                lastNormalAttackRank = data.lastAttackRank;
                // The snapshot balance is re-evaluated at pace 1, then its boss health, damage and
                // multiplier are overwritten with the saved values, so trials scale from what was
                // recorded.
                lastNormalBalance = RaidBalance.Evaluate(world.Progress, lastNormalLocation, 1f,
                    Mathf.Max(lastNormalRank, lastNormalWaveRank), false, data.lastDungeonLevel);
                lastNormalBalance.BossHealth = data.lastBossHealth;
                lastNormalBalance.BossDamage = data.lastBossDamage;
                lastNormalBalance.StatMultiplier = data.lastStatMultiplier;
                LastNormalBossHealth = data.lastBossHealth;
                LastNormalBossDamage = data.lastBossDamage;
            }

            if (data.offerRanks != null && data.offerRanks.Length == 3)
            {
                OfferRanks = (int[])data.offerRanks.Clone();
                OfferWaveRanks = (int[])data.waveRanks.Clone();
                OfferAttackRanks = (int[])data.attackRanks.Clone();
                UpdateOfferLevels();
            }
        }
    }
}
