/*
 * Runs the scripted opening of a raid as a stage machine held in Stage. The hero wakes up, picks
 * up a club, levels up by killing (which reveals the boss), falls into a hidden armory, picks one
 * weapon and goes back to the catacombs or home. Initialize must run first. It stores the
 * RaidPrototype that every other member reads, and it builds the club pickup, boss fog and armory
 * props that later steps switch on and off. Key presses in Update, buttons drawn in OnGUI and
 * outside callbacks such as OnEnemyKilled and BeginFall all lead into the same transition methods,
 * which check Stage before acting. Capture and Restore save the story flags, and Restore rebuilds
 * the stage mostly from those flags.
 */
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gluttony.Raid
{
    /// <summary>
    /// Небольшой управляемый отрезок пролога: пробуждение, дубинка, босс, провал в
    /// тайную оружейную и одиночный выбор меча или альтернативного оружия.
    /// </summary>
    public sealed class RaidOpening : MonoBehaviour
    {
        private bool hasClub;
        /// <summary>
        /// Id of the weapon taken in the armory, such as "sword". It stays null until ChooseWeapon
        /// succeeds, and HasChosenWeapon tests exactly that.
        /// </summary>
        private string selectedWeapon;
        /// <summary>
        /// Set only when CloseInscription runs while the inscription is open. ChooseWeapon refuses
        /// the sword until this is true.
        /// </summary>
        private bool inscriptionRead;
        /// <summary>
        /// The first RejectSword call sets this and starts the sword's speech. The second call then
        /// unlocks the alternative weapons.
        /// </summary>
        private bool swordPlea;
        /// <summary>
        /// Typewriter whose VisibleText is drawn under the sword's stats once swordPlea is set.
        /// </summary>
        private readonly RaidTypewriter swordSpeech = new RaidTypewriter();
        /// <summary>
        /// When true, ChooseWeapon accepts the spear or axe, and OnGUI no longer offers the sword
        /// for inspection.
        /// </summary>
        private bool alternativeChoice;
        /// <summary>
        /// False once Progress reports the level limit reached. The Empowered objective text tells
        /// the player that skeletons stop respawning at that point.
        /// </summary>
        public bool RespawnsAllowed => !world.Progress.AtLevelLimit;
        private bool bossRevealed;
        private bool hasEnteredBossArea;
        private bool bossDefeated;
        /// <summary>
        /// True while the reveal and fall coroutines run. Update, Interact and the E prompt in
        /// OnGUI all ignore input while it is set.
        /// </summary>
        private bool controlsLocked;
        /// <summary>
        /// First non-sword weapon the player inspected. InspectNextWeapon uses it to walk the other
        /// non-sword weapon first and the sword last.
        /// </summary>
        private string firstInspection;
        private RaidPrototype world;
        /// <summary>
        /// Object holding the club handle and its light. It is hidden on pickup and again in
        /// Restore when hasClub is set.
        /// </summary>
        private GameObject clubPickup;
        /// <summary>
        /// Cube covering the boss room. It is hidden once the boss is revealed.
        /// </summary>
        private GameObject bossFog;
        /// <summary>
        /// Set only when the sword prefab exists; otherwise the rack sword is made of primitives
        /// that stay visible after the choice.
        /// </summary>
        private GameObject swordOnRack;
        private GUIStyle heading;
        private GUIStyle body;
        private GUIStyle button;
        /// <summary>
        /// True at home and in the two armory stages: Peaceful, Armory and SwordChosen.
        /// </summary>
        public bool IsPeaceful => Stage == OpeningStage.Peaceful ||
                                  Stage == OpeningStage.Armory || Stage == OpeningStage.SwordChosen;
        public bool AtHome => Stage == OpeningStage.Peaceful;

        public OpeningStage Stage { get; private set; }
        public bool HasClub { get { return hasClub; } }
        public string SelectedWeapon { get { return selectedWeapon; } }
        public bool HasChosenWeapon { get { return selectedWeapon != null; } }
        public bool InscriptionRead { get { return inscriptionRead; } }
        public bool SwordPlea { get { return swordPlea; } }
        public bool AlternativeChoice { get { return alternativeChoice; } }
        public bool BossRevealed { get { return bossRevealed; } }
        public bool HasEnteredBossArea { get { return hasEnteredBossArea; } }
        /// <summary>
        /// Latches to true the first time the hero stands in the boss room after the reveal. Only
        /// Restore and the test session set it afterwards.
        /// </summary>
        public void ObserveBossEntry()
        {
            if (!hasEnteredBossArea && bossRevealed && world.Dungeon.IsBossRoom(world.Hero.position)) hasEnteredBossArea = true;
        }
        public bool BossDefeated { get { return bossDefeated; } }
        public bool ControlsLocked { get { return controlsLocked; } }
        /// <summary>
        /// Null means no camera override. RevealBoss points it at the boss room, and the armory
        /// steps point it at the rack row.
        /// </summary>
        public Vector3? CameraFocus { get; private set; }
        public Vector3 ClubPosition { get; private set; }
        /// <summary>
        /// Fixed world point for the hidden armory. The floor, walls, racks, return circle, fall
        /// landing point and Interact's circle check are all offsets from it.
        /// </summary>
        public readonly Vector3 ArmoryCenter = new Vector3(82f, -8f, -38f);
        public bool WeaponChoiceVisible { get; private set; }
        public string InspectedWeapon { get; private set; }
        public Texture2D WeaponPreview { get; private set; }
        /// <summary>
        /// Looks up the stats of the currently inspected id on every read, so it follows
        /// InspectWeapon and CloseInspection directly.
        /// </summary>
        public RaidWeaponInfo InspectedStats { get { return RaidWeaponInfo.Find(InspectedWeapon); } }
        public bool InscriptionVisible { get; private set; }
        public bool AppraisalVisible { get; private set; }

        /// <summary>
        /// Must run before Update or OnGUI, because both read world. It hides weapons and the boss,
        /// then builds the club, sarcophagi, fog and armory, and ends with the wake-up hint.
        /// </summary>
        public void Initialize(RaidPrototype raid)
        {
            world = raid;
            Stage = OpeningStage.Awakening;
            world.HideWeapons();
            world.Boss.Available = false;
            world.Boss.gameObject.SetActive(false);

            // Materials come from world.SurfaceShader, so the prototype must already have its
            // shader set when this is called.
            Material wood = Material("Дерево оружейной", new Color(0.28f, 0.17f, 0.09f));
            Material stone = Material("Древний камень", new Color(0.28f, 0.29f, 0.29f));
            Material warmLight = Material("Тёплый свет", new Color(0.95f, 0.63f, 0.2f));
            Material fog = Material("Скрытая область", new Color(0.025f, 0.03f, 0.04f));

            // Example: with Start at (0, 0, 0), the club sits at (2.5, 0.4, 0), and the stone slab
            // under it at (2.5, 0.1, 0).
            ClubPosition = world.Dungeon.Start + new Vector3(2.5f, 0.4f, 0f);
            clubPickup = new GameObject("Дубинка на камне");
            clubPickup.transform.SetParent(transform);
            clubPickup.transform.position = ClubPosition;
            // The handle is a child of clubPickup, so hiding clubPickup removes it together with
            // its light. The stone slab is parented to this component and stays after the pickup.
            world.Shape("Рукоять", PrimitiveType.Cylinder, clubPickup.transform, Vector3.zero,
                new Vector3(0.2f, 0.65f, 0.2f), wood, false).transform.localRotation =
                Quaternion.Euler(75f, 0f, -25f);
            world.Shape("Камень с дубинкой", PrimitiveType.Cube, transform, ClubPosition + Vector3.down * 0.3f,
                              new Vector3(1.4f, 0.25f, 1.2f), stone, false);
            // The point light sits one unit above the club and also vanishes with clubPickup.
            var light = new GameObject("Свет у дубинки").AddComponent<Light>();
            light.transform.SetParent(clubPickup.transform, false);
            light.transform.localPosition = Vector3.up;
            light.type = LightType.Point;
            light.color = new Color(1f, 0.69f, 0.25f);
            light.range = 5f;
            light.intensity = 2f;

            // Two stone blocks mirrored at x = ±1.2, placed 1.8 units behind the start point.
            foreach (int side in new[] { -1, 1 })
                world.Shape("Разбитый саркофаг",
                    PrimitiveType.Cube,
                    transform,
                    world.Dungeon.Start + new Vector3(side * 1.2f, 0.35f, -1.8f),
                    new Vector3(0.45f, 0.7f, 3f),
                    stone,
                    false);

            // The fog block is centred two units above the boss room. RevealBoss hides it, and
            // Restore sets it from bossRevealed.
            bossFog = world.Shape("Пелена над неизвестной областью", PrimitiveType.Cube, transform,
                          world.Dungeon.BossRoomCenter + Vector3.up * 2f, new Vector3(26f, 4f, 22f), fog, true);

            BuildArmory(wood, stone, warmLight);
            world.Notify("Вы очнулись среди костей. Рядом лежит дубинка — подойдите и нажмите E.");
        }

        /// <summary>
        /// Creates a fresh material each call. The low _Glossiness value, the Standard shader's
        /// smoothness property, gives a matte look.
        /// </summary>
        private Material Material(string label, Color color)
        {
            var material = new Material(world.SurfaceShader) { name = label, color = color };
            material.SetFloat("_Glossiness", 0.12f);
            return material;
        }

        /// <summary>
        /// Builds the room the hero lands in after FallSequence. It is a 22 by 18 floor whose top
        /// face lies 0.05 below ArmoryCenter.y (−0.4 + 0.7 / 2), walled at x ±11 and z ±9 to match
        /// the floor's half extents.
        /// </summary>
        private void BuildArmory(Material wood, Material stone, Material gold)
        {
            GameObject floor = world.Shape("Пол отдельной оружейной",
                   PrimitiveType.Cube,
                   transform,
                   ArmoryCenter + Vector3.down * 0.4f,
                   new Vector3(22f, 0.7f, 18f),
                   stone,
                   true);
            // Makes sure the floor has a BoxCollider, so the hero has something to land on when
            // the CharacterController is re-enabled.
            if (floor.GetComponent<BoxCollider>() == null) floor.AddComponent<BoxCollider>();

            foreach (int side in new[] { -1, 1 })
            {
                world.Shape("Стена оружейной", PrimitiveType.Cube, transform,
                    ArmoryCenter + new Vector3(side * 11f, 1f, 0f), new Vector3(0.7f, 2f, 18f), stone, true);
                world.Shape("Стена оружейной", PrimitiveType.Cube, transform,
                    ArmoryCenter + new Vector3(0f, 1f, side * 9f), new Vector3(22f, 2f, 0.7f), stone, true);
            }

            // Three racks at x offsets −5, 0 and +5 ((i − 1) × 5), three units forward. Index 0 is
            // the spear, 1 the axe and 2 the sword.
            for (int i = 0; i < 3; i++)
            {
                Vector3 rackPosition = ArmoryCenter + new Vector3((i - 1) * 5f, 0f, 3f);
                world.Shape("Стойка оружия", PrimitiveType.Cube, transform,
                    rackPosition + Vector3.up, new Vector3(3f, 2f, 0.3f), wood, false);
                // Only the sword rack may use the prefab; swordOnRack is assigned only on that
                // path.
                if (i == 2 && world.SwordModelPrefab != null)
                {
                    swordOnRack = Instantiate(world.SwordModelPrefab, transform);
                    swordOnRack.transform.localPosition = rackPosition + new Vector3(0f, 0.8f, -0.35f);
                }
                else
                {
                    // The primitive fallback draws the spear with a thinner shaft (0.12 against
                    // 0.24). The sword gets a gold blade plus a guard, and the axe gets an extra
                    // blade block.
                    world.Shape(i == 2 ? "Меч чревоугодия на стойке" : i == 0 ? "Старое копьё" : "Тяжёлый топор",
                    PrimitiveType.Cube,
                    transform,
                    rackPosition + new Vector3(0f, 1.8f, -0.3f),
                    new Vector3(i == 0 ? 0.12f : 0.24f, 2.5f, 0.15f),
                    i == 2 ? gold : stone,
                    false);
                    if (i == 2) world.Shape("Гарда проклятого меча", PrimitiveType.Cube, transform, rackPosition + new Vector3(0f, 1f, -0.3f), new Vector3(1f, 0.15f, 0.2f), gold, false);
                    if (i == 1) world.Shape("Лезвие топора", PrimitiveType.Cube, transform, rackPosition + new Vector3(0.3f, 2.5f, -0.3f), new Vector3(0.9f, 0.6f, 0.2f), stone, false);
                }
            }
            // The gold return circle sits five units behind the centre, the same point Interact
            // checks within four units for ReturnToFarm.
            world.Shape("Круг возврата", PrimitiveType.Cylinder, transform,
                ArmoryCenter + new Vector3(0f, 0.03f, -5f), new Vector3(3f, 0.025f, 3f), gold, false);
            // A single warm point light with a range of 24 covers the whole 22 by 18 room.
            var lightObject = new GameObject("Свет оружейной");
            Light warmer = lightObject.AddComponent<Light>();
            warmer.transform.SetParent(transform);
            warmer.transform.position = ArmoryCenter + new Vector3(3f, 5f, 1f);
            warmer.type = LightType.Point;
            warmer.range = 24f;
            warmer.intensity = 3f;
            warmer.color = new Color(1f, 0.65f, 0.29f);
        }
        /// <summary>
        /// Before the reveal, cells with x ≥ 44 and z ≤ 13 are hidden. Example: (50, 10) stays
        /// hidden until bossRevealed, while (50, 20) and (10, 10) are always shown.
        /// </summary>
        public bool MapVisible(int x, int z) => bossRevealed || x < 44 || z > 13;
        /// <summary>
        /// Objective text for the HUD, chosen by Stage. Peaceful and any unlisted stage fall to the
        /// default home text.
        /// </summary>
        public string Objective
        {
            get
            {
                switch (Stage)
                {
                    case OpeningStage.Awakening: return "ПРОБУЖДЕНИЕ\nНайдите дубинку у саркофага.";
                    // The kill count is capped at the level-1 requirement. If that requirement
                    // were 5 and Kills were 7, the text would read "5 / 5".
                    case OpeningStage.FirstHunt: return "ПЕРВЫЙ ОПЫТ\nПобедите скелетов: " + Mathf.Min(RaidProgress.ExperienceRequiredAt(1), world.Progress.Kills) + " / " + RaidProgress.ExperienceRequiredAt(1) + ".";
                    case OpeningStage.BossRevealed: return "НЕИЗВЕСТНЫЙ СТРАЖ\nДоберитесь до открывшейся области босса.";
                    case OpeningStage.Falling: return "ПОЛ ОБРУШИЛСЯ\nВы падаете в забытую оружейную…";
                    case OpeningStage.Armory: return "ОРУЖЕЙНАЯ\nОсмотрите оружие на стойках.";
                    case OpeningStage.SwordChosen: return "ОРУЖИЕ ВЫБРАНО\nВойдите в золотой круг и вернитесь наверх.";
                    // Empowered has three variants: level limit reached, sword taken (HasGluttony,
                    // target level 5), or another weapon (target level 3). These match the limits
                    // set in ChooseWeapon.
                    case OpeningStage.Empowered: return world.Progress.AtLevelLimit ? "ПОРА К БОССУ\nСкелеты больше не возрождаются." : (world.Progress.HasGluttony ? "ПОГЛОЩЕНИЕ\nРазвивайтесь до 5-го уровня и победите надзирателя." : "ПУТЬ ВОИНА\nРазвивайтесь до 3-го уровня и идите к боссу.");
                    // During an expedition raid, the expedition name replaces the victory heading.
                    case OpeningStage.VictoryFarm: return (world.Expeditions != null && world.Expeditions.InRaid ? world.Expeditions.Current.Name + "\nПобедите босса. У входа E — домой." : "ПОБЕДА\nВернитесь к входу, чтобы попасть домой.");
                    default: return "ДОМАШНЯЯ ПОЛЯНА\nМесто для будущего поселения. Q — «Оценка».";
                }
            }
        }

        /// <summary>
        /// ObserveBossEntry runs before the overlay, pause and lock checks, so boss room entry is
        /// recorded even while input is ignored. E then goes to Interact and Q to OpenAppraisal.
        /// </summary>
        private void Update()
        {
            if (world.CinematicVisible) return;
            if (world != null) ObserveBossEntry();
            if (world != null && world.Expeditions != null && (world.Expeditions.SelectorVisible ||
                world.Expeditions.KingsRingSceneVisible)) return;
            if (world == null || world.Paused || controlsLocked || world.Dead) return;
            if (Input.GetKeyDown(KeyCode.E)) Interact();
            if (Input.GetKeyDown(KeyCode.Q)) OpenAppraisal();
            // Repeats the warning on every frame the hero stands in the boss room without the
            // sword's power, in both the BossRevealed and Empowered stages.
            if (Stage == OpeningStage.Empowered || Stage == OpeningStage.BossRevealed)
                if (world.Dungeon.IsBossRoom(world.Hero.position) && !world.Progress.HasGluttony)
                    world.Notify("Надзиратель преграждает путь. Обычным оружием его не одолеть.");
        }

        /// <summary>
        /// Returns true when the press was used. Overlays that block input are checked first. A
        /// nearby cache then takes priority over every story action, and each stage has its own
        /// distance test. The distances match the prompts in OnGUI, so the button appears exactly
        /// where E works.
        /// </summary>
        public bool Interact()
        {
            if (world.CinematicVisible) return false;
            if (world.Settlement.BlocksControls) return false;
            if (world.Ascension.Visible || world.Inventory.BlocksControls) return false;
            // Collecting a nearby cache wins over every stage-specific action below.
            if (world.Inventory.CollectNearby()) return true;
            if (world.ElfRescue.Visible) return false;
            if (world.Goddess.Visible || world.MapExpanded || controlsLocked || world.Dead || world.Paused) return false;
            // Picking up the club moves the stage to FirstHunt and equips the club. Kills now
            // count toward level 2, which triggers RevealBoss from OnEnemyKilled.
            if (Stage == OpeningStage.Awakening && Vector3.Distance(world.Hero.position, ClubPosition) < 3.5f)
            {
                hasClub = true;
                Stage = OpeningStage.FirstHunt;
                clubPickup.SetActive(false);
                world.EquipClub();
                world.Notify("Дубинка найдена. Пробел или кнопка «Удар» — атака. Сейчас убийства дают только опыт.");
                return true;
            }
            // In the armory, E only reopens the weapon choice panel, which can be closed by
            // selecting a weapon.
            if (Stage == OpeningStage.Armory)
            {
                WeaponChoiceVisible = true;
                return true;
            }
            // With a weapon chosen, E inside four units of the return circle sends the hero back
            // through ReturnToFarm.
            if (Stage == OpeningStage.SwordChosen &&
                Vector3.Distance(world.Hero.position, ArmoryCenter + new Vector3(0f, 0f, -5f)) < 4f)
                return ReturnToFarm();
            if (Stage == OpeningStage.VictoryFarm &&
                Vector3.Distance(world.Hero.position, world.Dungeon.Start) < 6f)
            {
                EnterHome();
                return true;
            }
            // At home, E within five units of the campfire opens the expedition selector; the
            // result is whatever Expeditions.Open reports.
            return Stage == OpeningStage.Peaceful &&
                Vector3.Distance(world.Hero.position, world.Home.Campfire) < 5f && world.Expeditions.Open();
        }

        /// <summary>
        /// Boss kills split on Location. An expedition boss (Location set) first lets ElfRescue
        /// take over the victory, and only falls back to FinishRaidVictory if it declines. The
        /// opening boss (no Location) teaches Appraisal and sends the hero home. Any other kill
        /// starts the reveal once the hero reaches level 2 without the sword.
        /// </summary>
        public void OnEnemyKilled(RaidEnemy enemy)
        {
            if (enemy.IsBoss)
            {
                if (enemy.Location != null)
                {
                    bool trial = world.Expeditions.IsAscensionTrial;
                    string message = enemy.Location.Name + " · Босс повержен. " + world.Expeditions.LastReward;
                    if (!world.ElfRescue.BeginVictory(trial, message))
                        FinishRaidVictory(trial, message);
                }
                else
                {
                    bossDefeated = true;
                    world.Progress.LearnAppraisal();
                    EnterHome();
                    world.Expeditions.RefreshAfterIntro();
                    world.Notify("НАДЗИРАТЕЛЬ ПОВЕРЖЕН · Вы дома. Получено умение «Оценка».");
                }
                return;
            }
            // RevealBoss sets bossRevealed before its first yield, which runs inside
            // StartCoroutine, so further kills in the same frame cannot start a second reveal.
            if (!world.Progress.HasGluttony && world.Progress.Level >= 2 && !bossRevealed)
                StartCoroutine(RevealBoss());
        }

        /// <summary>
        /// Runs only in a debug build launched with the "-test-level-10" argument. It sets every
        /// opening flag as if the sword was taken and the boss beaten, sets level 10, then goes
        /// home. The log line reports the resulting level and home state.
        /// </summary>
        public void PrepareLevelTenTestSession()
        {
            if (!UnityEngine.Debug.isDebugBuild || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-test-level-10") < 0)
                return;
            selectedWeapon = "sword"; inscriptionRead = true; hasClub = true;
            bossDefeated = true; bossRevealed = true; hasEnteredBossArea = true;
            bossFog.SetActive(false); clubPickup.SetActive(false);
            world.Boss.Available = false; world.Boss.gameObject.SetActive(false);
            world.Progress.UnlockGluttony(); world.Progress.EquipWeapon("sword"); world.EquipSword();
            world.Progress.LearnAppraisal(); world.Progress.Level = 10; world.Progress.Experience = 0;
            EnterHome(); world.Expeditions.RefreshAfterIntro();
            world.Notify("ТЕСТОВАЯ СЕССИЯ · УРОВЕНЬ 10 · Испытание возвышения доступно у костра.");
            UnityEngine.Debug.Log("TEST_LEVEL_TEN_READY level=" + world.Progress.Level + " home=" + AtHome);
        }

        /// <summary>
        /// Shared landing step for boss defeat, raid victory, raid death, restore and the test
        /// session. It parks expeditions, sets Peaceful, lifts the level cap with int.MaxValue,
        /// moves the hero and places the camera 28 up and 21 back. It saves through Security when
        /// present.
        /// </summary>
        private void EnterHome()
        {
            if (world.Expeditions != null) world.Expeditions.Park();
            Stage = OpeningStage.Peaceful; AppraisalVisible = false; CameraFocus = null;
            world.Progress.SetLevelLimit(int.MaxValue); world.Home.Enter();
            world.Progress.ActivateSatiety();
            world.IsFarmTerritory = false; world.TeleportHero(world.Home.Spawn);
            world.RestoreHealth(); world.View.transform.position = world.Hero.position + new Vector3(0f, 28f, -21f);
            world.GetComponent<RaidHud>().ShowDungeonMap(false);
            world.Goddess.OnHomeArrival();
            if (world.Security != null) world.Security.Save();
        }
        /// <summary>
        /// Re-enters itself through callbacks. On a trial, while Progress allows an ascension, it
        /// first asks for goddess approval and then runs the ascension, each time passing a
        /// callback that calls this method again. The inventory may also hold the victory and
        /// resume it the same way. Only when no step defers does it go home and show the message.
        /// </summary>
        public void FinishRaidVictory(bool trial, string message)
        {
            if (trial && (world.Progress.CanAscendGhoul || world.Progress.CanAscendHigher))
            {
                if (!world.Goddess.AscensionApproved)
                {
                    world.Goddess.BeginAscension(() => FinishRaidVictory(true, message));
                    return;
                }
                world.Ascension.Begin(() => FinishRaidVictory(true, message)); return;
            }
            world.Expeditions.MarkVictory();
            if (world.Inventory.HoldVictory(() => FinishRaidVictory(trial, message))) return;
            EnterHome();
            // The ring scene follows a trial only while AdvancedForm is still 0.
            if (trial && world.Progress.AdvancedForm == 0) world.Expeditions.ShowKingsRingScene();
            world.Notify(message);
        }

        /// <summary>
        /// Called after dying in a raid. It reuses EnterHome, so level and stats in Progress stay
        /// as they are.
        /// </summary>
        public void ReturnAfterRaidDeath()
        {
            EnterHome();
            world.Notify("Рейд завершён: вы вернулись к костру. Полученный опыт и характеристики сохранены.");
        }

        /// <summary>
        /// Locks controls for 3.2 seconds: 2.4 with the camera on the boss room, then 0.8 back on
        /// the hero. Stage stays FirstHunt until the end, so BeginFall is refused during the
        /// cutscene.
        /// </summary>
        private IEnumerator RevealBoss()
        {
            controlsLocked = true;
            bossRevealed = true;
            bossFog.SetActive(false);
            world.Boss.Available = true;
            world.Boss.gameObject.SetActive(true);
            world.GetComponent<RaidHud>().InvalidateMap();
            CameraFocus = world.Dungeon.BossRoomCenter;
            world.Notify("УРОВЕНЬ 2 · +2 силы, +4 здоровья. В глубине катакомб открывается путь к надзирателю.");
            yield return new WaitForSeconds(2.4f);
            CameraFocus = null;
            yield return new WaitForSeconds(0.8f);
            Stage = OpeningStage.BossRevealed;
            controlsLocked = false;
        }

        /// <summary>
        /// Accepted only in BossRevealed and before the sword is taken, so the fall into the armory
        /// can happen only once per run.
        /// </summary>
        public void BeginFall()
        {
            if (Stage != OpeningStage.BossRevealed || world.Progress.HasGluttony) return;
            StartCoroutine(FallSequence());
        }

        /// <summary>
        /// Animates the drop into the armory. It sends the boss home, plays the fall, moves the
        /// hero to the landing point, then opens the weapon choice with the camera on the racks.
        /// </summary>
        private IEnumerator FallSequence()
        {
            Stage = OpeningStage.Falling;
            controlsLocked = true;
            world.Boss.Available = false;
            world.Boss.ReturnHome();
            world.Notify("Удар надзирателя раскалывает плиты. Вы проваливаетесь в скрытую комнату!");

            // The CharacterController is disabled so the direct position writes below are not
            // overridden by the controller.
            var controller = world.Hero.GetComponent<CharacterController>();
            controller.enabled = false;
            Vector3 from = world.Hero.position;
            // A quadratic drop over about one second of frames: after 0.5 seconds the hero is 2
            // units lower, and near the end almost 8.
            for (float t = 0f; t < 1f; t += Time.deltaTime)
            {
                world.Hero.position = from + Vector3.down * (t * t * 8f);
                yield return null;
            }
            // Lands three units behind the centre, between the racks at +3 and the return circle
            // at −5. SyncTransforms pushes the new position into physics before the controller
            // moves again.
            world.Hero.position = ArmoryCenter + new Vector3(0f, 0.1f, -3f);
            controller.enabled = true;
            Physics.SyncTransforms();
            world.RestoreHealth();
            world.IsFarmTerritory = false;
            Stage = OpeningStage.Armory;
            controlsLocked = false;
            WeaponChoiceVisible = true;
            CameraFocus = ArmoryCenter + Vector3.forward * 3f;
        }

        public bool ChooseSword()
        {
            return ChooseWeapon("sword");
        }
        /// <summary>
        /// Works only in the Armory stage with a known id. The sword requires the inscription to
        /// have been read; the other weapons require alternativeChoice. The sword sets a level
        /// limit of 5 and unlocks gluttony, any other weapon a limit of 3.
        /// </summary>
        public bool ChooseWeapon(string id)
        {
            if (Stage != OpeningStage.Armory || RaidWeaponInfo.Find(id) == null) return false;
            if (id == "sword" ? !inscriptionRead : !alternativeChoice) return false;
            selectedWeapon = id;
            CloseInspection();
            world.Progress.SetLevelLimit(id == "sword" ? 5 : 3);
            if (id == "sword") world.Progress.UnlockGluttony();
            if (id == "sword" && swordOnRack != null) swordOnRack.SetActive(false);
            world.EquipWeapon(id);
            WeaponChoiceVisible = false;
            Stage = OpeningStage.SwordChosen;
            CameraFocus = null;
            world.Notify(id == "sword"
                ? "МЕЧ ПРИНЯТ · Теперь убийства дают характеристики. Сытость появится в мирной деревне."
                : "ОРУЖИЕ ВЫБРАНО · Убийства дают опыт. Предел уровня — 3.");
            return true;
        }

        /// <summary>
        /// Walks the inspection order from the first non-sword weapon: first spear gives spear →
        /// axe → sword; first axe gives axe → spear → sword. Returns false when nothing is
        /// inspected or the sword is already shown.
        /// </summary>
        public bool InspectNextWeapon()
        {
            if (InspectedWeapon == null || InspectedWeapon == "sword") return false;
            return InspectWeapon(InspectedWeapon == firstInspection
                ? firstInspection == "axe" ? "spear" : "axe" : "sword");
        }

        /// <summary>
        /// Needs the sword inspected, its inscription read and the inscription closed. The first
        /// call only starts the sword's plea. The second unlocks the alternatives and closes the
        /// inspection, after which OnGUI hides the sword button.
        /// </summary>
        public bool RejectSword()
        {
            if (Stage != OpeningStage.Armory || InspectedWeapon != "sword" ||
                !inscriptionRead || InscriptionVisible) return false;
            if (!swordPlea)
            {
                swordPlea = true; swordSpeech.Begin("Возьми меня, не пожалеешь"); return true;
            }
            alternativeChoice = true;
            CloseInspection();
            return true;
        }

        /// <summary>
        /// Has two roles. At home (Peaceful) it starts an expedition with the first offer. From
        /// SwordChosen it enters Empowered, or VictoryFarm if the boss is already dead, and puts
        /// the hero at the dungeon start with full health.
        /// </summary>
        public bool ReturnToFarm()
        {
            if (Stage != OpeningStage.SwordChosen && Stage != OpeningStage.Peaceful) return false;
            if (AtHome) return world.Expeditions.Begin(world.Expeditions.Offers[0].Id);
            AppraisalVisible = false;
            Stage = bossDefeated ? OpeningStage.VictoryFarm : OpeningStage.Empowered;
            // The camera is placed only when leaving an active home; Home.Active is checked here
            // separately from Stage.
            bool wasAtHome = world.Home.Active;
            if (wasAtHome) world.Home.Leave();
            world.IsFarmTerritory = true;
            world.TeleportHero(world.Dungeon.Start + Vector3.up * 0.1f);
            world.RestoreHealth();
            if (wasAtHome)
                world.View.transform.position = world.Hero.position + new Vector3(0f, 19f, -14f);
            // A living boss is made available again and sent back to its room, undoing
            // FallSequence's ReturnHome.
            if (world.Boss.Alive) { world.Boss.Available = true; world.Boss.ReturnHome(); }
            return true;
        }

        /// <summary>
        /// After this, Interact near the dungeon start sends the hero home, and the objective shows
        /// the expedition text.
        /// </summary>
        public void StartExpedition()
        {
            AppraisalVisible = false;
            Stage = OpeningStage.VictoryFarm;
        }

        /// <summary>
        /// Appraisal opens only at home and only after LearnAppraisal, which comes from defeating
        /// the opening boss or the test session.
        /// </summary>
        public bool OpenAppraisal()
        {
            if (world.Goddess.Visible || world.MapExpanded) return false;
            if (Stage != OpeningStage.Peaceful || !world.Progress.HasAppraisal) return false;
            AppraisalVisible = true;
            return true;
        }

        public void CloseAppraisal()
        {
            AppraisalVisible = false;
        }

        /// <summary>
        /// Fails without changing anything unless the hero is in the armory with the choice panel
        /// open, the id is known and "WeaponPreviews/&lt;id&gt;" loads from Resources. A non-null
        /// WeaponPreview is what makes OnGUI draw the detail panel.
        /// </summary>
        public bool InspectWeapon(string weapon)
        {
            if (Stage != OpeningStage.Armory || !WeaponChoiceVisible || RaidWeaponInfo.Find(weapon) == null) return false;
            var preview = Resources.Load<Texture2D>("WeaponPreviews/" + weapon);
            if (preview == null) return false;
            // Only the first non-sword weapon is recorded. Later inspections do not change
            // firstInspection.
            if (firstInspection == null && weapon != "sword") firstInspection = weapon;
            InspectedWeapon = weapon;
            WeaponPreview = preview;
            return true;
        }

        /// <summary>
        /// Clearing WeaponPreview sends OnGUI back to the choice panel, as long as
        /// WeaponChoiceVisible is still true.
        /// </summary>
        public void CloseInspection()
        {
            InscriptionVisible = false;
            InspectedWeapon = null;
            WeaponPreview = null;
        }

        /// <summary>
        /// Needs the sword's preview to be loaded, which only InspectWeapon("sword") provides.
        /// </summary>
        public bool ShowInscription()
        {
            if (Stage != OpeningStage.Armory || InspectedWeapon != "sword" || WeaponPreview == null)
                return false;
            InscriptionVisible = true;
            return true;
        }

        public void CloseInscription()
        {
            // Closing counts as reading only if the inscription was actually open.
            if (InscriptionVisible) inscriptionRead = true;
            InscriptionVisible = false;
        }

        /// <summary>
        /// Checks the same overlays as Update. It draws the chest button, the stage prompt, the
        /// choice or inspection panel and the appraisal, and draws the inscription overlay last so
        /// it sits on top.
        /// </summary>
        private void OnGUI()
        {
            if (world != null && world.CinematicVisible) return;
            if (world != null && world.Security != null && world.Security.Visible) return;
            if (world.Settlement.BlocksControls) return;
            if (world.Ascension.Visible || world.Inventory.BlocksControls) return;
            if (world.ElfRescue.Visible) return;
            if (world.Goddess.Visible) return;
            if (world != null && world.Expeditions != null && (world.Expeditions.SelectorVisible ||
                world.Expeditions.KingsRingSceneVisible)) return;
            if (world == null || world.Paused) return;
            // Styles are built lazily here because GUI.skin can only be read inside OnGUI.
            if (heading == null)
            {
                heading = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, wordWrap = true };
                heading.normal.textColor = new Color(1f, 0.83f, 0.5f);
                body = new GUIStyle(GUI.skin.label) { fontSize = 21, wordWrap = true };
                body.normal.textColor = new Color(0.9f, 0.9f, 0.82f);
                button = new GUIStyle(GUI.skin.button) { fontSize = 22, wordWrap = true };
            }
            var previousMatrix = GUI.matrix;
            // Everything below is laid out on a 1440 by 810 canvas. At 2880 by 1620 the matrix
            // scales every rectangle by two.
            GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f));
            var previousEnabled = GUI.enabled;
            // The chest button is drawn before GUI.enabled changes, so the inscription overlay
            // does not disable it.
            if (world.Inventory.ChestUnlocked && world.Inventory.NearestCache.HasValue && !world.ControlsLocked &&
                GUI.Button(new Rect(490f, 495f, 460f, 60f), "E · Открыть сундук", button)) world.Inventory.CollectNearby();
            // Disables every control drawn until GUI.enabled is restored while the inscription or
            // the expedition selector is open.
            GUI.enabled = previousEnabled && !InscriptionVisible && (world.Expeditions==null || !world.Expeditions.SelectorVisible);
            // The distance tests mirror Interact's. SwordChosen has no distance test, so the
            // "return to the catacombs" label shows anywhere in the armory, while the press itself
            // works only inside the circle.
            if (((Stage == OpeningStage.Awakening && Vector3.Distance(world.Hero.position, ClubPosition) < 3.5f) ||
                Stage == OpeningStage.Armory || Stage == OpeningStage.SwordChosen ||
                (Stage == OpeningStage.Peaceful && Vector3.Distance(world.Hero.position, world.Home.Campfire) < 5f) ||
                (Stage == OpeningStage.VictoryFarm && Vector3.Distance(world.Hero.position, world.Dungeon.Start) < 6f)) &&
                !controlsLocked && !WeaponChoiceVisible && !AppraisalVisible &&
                GUI.Button(new Rect(490f, 565f, 460f, 65f),
                    Stage == OpeningStage.Awakening ? "E · Поднять дубинку" :
                    Stage == OpeningStage.Armory ? "E · Осмотреть оружие" :
                    Stage == OpeningStage.VictoryFarm ? "E · Вернуться домой" :
                    Stage == OpeningStage.Peaceful ? "E · Выбрать вылазку" : "E · Вернуться в катакомбы", button)) Interact();

            // The choice panel shows only while no weapon is being inspected.
            if (WeaponChoiceVisible && WeaponPreview == null)
            {
                Panel(new Rect(300f, 414f, 840f, 232f));
                GUI.Label(new Rect(330f, 430f, 780f, 42f), "ЗАБЫТАЯ ОРУЖЕЙНАЯ", heading);
                GUI.Label(new Rect(330f, 477f, 780f, 55f),
                    "Среди старого оружия один клинок зовёт вас. Его голод становится вашим.", body);
                if (GUI.Button(new Rect(330f, 550f, 225f, 75f), "Осмотреть копьё", button)) InspectWeapon("spear");
                if (GUI.Button(new Rect(575f, 550f, 225f, 75f), "Осмотреть топор", button)) InspectWeapon("axe");
                // Once the sword has been rejected twice, it can no longer be inspected.
                if (!alternativeChoice && GUI.Button(new Rect(820f, 550f, 285f, 75f), "Осмотреть меч", button)) InspectWeapon("sword");
            }
            if (WeaponPreview != null)
            {
                Panel(new Rect(280f, 140f, 880f, 540f));
                var stats = InspectedStats;
                GUI.Label(new Rect(305f, 153f, 800f, 42f), stats.Title.ToUpperInvariant(), heading);
                GUI.DrawTexture(new Rect(305f, 210f, 490f, 445f), WeaponPreview, ScaleMode.ScaleToFit);
                GUI.Label(new Rect(820f, 240f, 310f, 45f), "ХАРАКТЕРИСТИКИ",
                    new GUIStyle(heading) { fontSize = 22, wordWrap = false });
                GUI.Label(new Rect(830f, 305f, 280f, 155f),
                    "Сила: " + stats.Strength + "\n\n" + "Урон: " + stats.Damage + "\n\n" +
                    "Ловкость: " + stats.Dexterity, body);
                // Before the inscription is read, the sword offers only the inscription button;
                // after that it offers rejection and taking.
                if (InspectedWeapon == "sword")
                {
                    if (!inscriptionRead)
                    {
                        if (GUI.Button(new Rect(820f, 470f, 310f, 55f), "надпись", button)) ShowInscription();
                    }
                    else
                    {
                        if (swordPlea) GUI.Label(new Rect(820f, 440f, 310f, 60f), swordSpeech.VisibleText, body);
                        if (GUI.Button(new Rect(810f, 510f, 330f, 65f), "выбрать другое оружие", button)) RejectSword();
                        if (GUI.Button(new Rect(810f, 590f, 330f, 55f), "Взять", button)) ChooseSword();
                    }
                }
                else if (alternativeChoice)
                {
                    // After the alternative is unlocked, the spear and axe can be taken or swapped
                    // with each other directly.
                    if (GUI.Button(new Rect(810f, 510f, 330f, 65f), "Взять", button)) ChooseWeapon(InspectedWeapon);
                    if (GUI.Button(new Rect(810f, 590f, 330f, 65f), "посмотреть другое оружие", button))
                        InspectWeapon(InspectedWeapon == "axe" ? "spear" : "axe");
                }
                else if (GUI.Button(new Rect(810f, 550f, 330f, 75f), "посмотреть другое оружие", button)) InspectNextWeapon();
            }

            // Static appraisal text for the first catacombs, drawn while AppraisalVisible is set.
            if (AppraisalVisible)
            {
                Panel(new Rect(300f, 220f, 840f, 365f));
                GUI.Label(new Rect(330f, 240f, 780f, 42f), "ОЦЕНКА · ПЕРВЫЕ КАТАКОМБЫ", heading);
                GUI.Label(new Rect(330f, 300f, 780f, 205f),
                    "Доступно: опыт, поглощение силы, сытость меча.\n" +
                    "1 силы даёт 2 максимального здоровья. Прямого поглощения ХП нет.\n" +
                    "Предметный дроп: отсутствует. Босс: Надзиратель катакомб.\n" +
                    "Умение за победу: «Оценка» — 100%. Других умений этот босс не даёт.", body);
                if (GUI.Button(new Rect(770f, 515f, 330f, 50f), "Закрыть оценку", button)) AppraisalVisible = false;
            }
            // Restored before the inscription so its Close button stays usable.
            GUI.enabled = previousEnabled;
            if (InscriptionVisible)
            {
                // Dims the whole 1440 by 810 canvas at 72 % opacity behind the inscription panel.
                GUI.color = new Color(0.01f, 0.015f, 0.02f, 0.72f);
                GUI.DrawTexture(new Rect(0f, 0f, 1440f, 810f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                Panel(new Rect(340f, 255f, 760f, 300f));
                var center = new GUIStyle(heading) { alignment = TextAnchor.MiddleCenter, fontSize = 26 };
                GUI.Label(new Rect(370f, 285f, 700f, 55f), "Надпись на мече гласит", center);
                GUI.Label(new Rect(370f, 350f, 700f, 80f), "Да будешь проклят ты грехом Чревоугодие", center);
                if (GUI.Button(new Rect(600f, 465f, 240f, 55f), "Закрыть", button)) CloseInscription();
            }
            // Restores the caller's matrix so other OnGUI code is not scaled.
            GUI.matrix = previousMatrix;
        }

        /// <summary>
        /// Draws a nearly opaque dark rectangle, then resets GUI.color so later labels and buttons
        /// are not tinted.
        /// </summary>
        private static void Panel(Rect rect)
        {
            GUI.color = new Color(0.025f, 0.035f, 0.04f, 0.97f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
        /// <summary>
        /// Saves the stage as its integer value plus the story flags. swordPlea, alternativeChoice
        /// and bossDefeated are not written; Restore derives bossDefeated from HasAppraisal.
        /// </summary>
        public void Capture(RaidSessionData data)
        {
            data.storyStage = (int)Stage; data.weapon = selectedWeapon;
            data.club = hasClub; data.inscription = inscriptionRead;
            data.bossRevealed = bossRevealed; data.bossEntered = hasEnteredBossArea;
        }
        /// <summary>
        /// Resets UI state, props and equipment from the saved flags and lets the other subsystems
        /// restore. A defeated boss sends the hero home; otherwise the stage is rebuilt from the
        /// flags.
        /// </summary>
        public void Restore(RaidSessionData data)
        {
            // An empty or missing weapon id restores as no weapon.
            selectedWeapon = string.IsNullOrEmpty(data.weapon) ? null : data.weapon;
            hasClub = data.club; inscriptionRead = data.inscription;
            bossRevealed = data.bossRevealed; hasEnteredBossArea = data.bossEntered;
            bossDefeated = world.Progress.HasAppraisal;
            // Сессии до вступительного ролика не повторяем.
            world.Cinematics.RestoreSeen(data.version < 2 || data.heroIntroSeen || hasClub || bossDefeated);
            controlsLocked = false; WeaponChoiceVisible = false;
            AppraisalVisible = false; InscriptionVisible = false;
            clubPickup.SetActive(!hasClub);
            bossFog.SetActive(!bossRevealed);
            // Equipment priority: the chosen weapon, then the club, then nothing.
            if (selectedWeapon != null) world.EquipWeapon(selectedWeapon);
            else if (hasClub) world.EquipClub();
            else world.HideWeapons();
            if (world.Progress.IsGhoul) world.ApplyGhoulAppearance(); world.ApplyHigherAppearance();
            world.Inventory.Restore(data);
            world.Settlement.Restore(data);
            world.Expeditions.Restore(data);
            // A beaten opening boss sends the hero home whatever stage was saved.
            if (bossDefeated)
            {
                world.Boss.Available = false;
                world.Boss.gameObject.SetActive(false);
                EnterHome();
                world.ElfRescue.RestoreResident();
                return;
            }
            Stage = (OpeningStage)data.storyStage;
            // Any armory-phase stage, even mid-fall, resumes at the landing point. Example: a save
            // made during Falling with no weapon reopens in Armory with the choice panel open.
            if (Stage == OpeningStage.Falling || Stage == OpeningStage.Armory || Stage == OpeningStage.SwordChosen)
            {
                Stage = selectedWeapon == null ? OpeningStage.Armory : OpeningStage.SwordChosen;
                world.TeleportHero(ArmoryCenter + new Vector3(0f, 0.1f, -3f));
                world.IsFarmTerritory = false;
                WeaponChoiceVisible = selectedWeapon == null;
                CameraFocus = ArmoryCenter + Vector3.forward * 3f;
                world.Boss.Available = false;
            }
            else
            {
                // Other stages are rebuilt from the flags, most advanced first. Example: a saved
                // FirstHunt with bossRevealed set resumes as BossRevealed at the dungeon start.
                Stage = selectedWeapon != null ? OpeningStage.Empowered
                    : bossRevealed ? OpeningStage.BossRevealed
                    : hasClub ? OpeningStage.FirstHunt : OpeningStage.Awakening;
                world.Boss.Available = bossRevealed;
                world.Boss.gameObject.SetActive(bossRevealed);
                world.TeleportHero(world.Dungeon.Start + Vector3.up * 0.1f);
            }
            // bossRevealed may have changed, which changes MapVisible, so the HUD map is rebuilt.
            world.GetComponent<RaidHud>().InvalidateMap();
            // A saved permanent death ends the run after the scene has been restored.
            if (data.permanentDeath) world.EndRunPermanently();
        }
    }
}
