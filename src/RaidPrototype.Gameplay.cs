/*
 * Runs the player side of the raid. Initialize builds the scene, hero, camera and enemy roster
 * once, then adds the companion components and hands each of them this object. Each frame, Update
 * combines keyboard input with the MoveInput, AttackHeld, DodgeRequested and SkillRequested fields
 * that other components can set, then drives movement, dodging, frenzy and attacks and counts down
 * its timers. LateUpdate then poses the camera by checking modal screens in a fixed priority.
 * Outgoing damage flows through Swing, RollAttackDamage and HitWithBasicAttack into RaidEnemy.Hit,
 * and incoming damage through Damage. Absorb turns a kill into progress, rewards and notices.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Gluttony.Raid
{
    public sealed partial class RaidPrototype
    {
        /// <summary>
        /// BuildWorld creates the first layout and ReplaceDungeon swaps it out later. Every start
        /// point, boss room, line-of-sight test and path query in this class uses whichever layout
        /// is current.
        /// </summary>
        public RaidDungeonLayout Dungeon { get; private set; }

        // Health and mana are kept in protected values.
        readonly RaidProtectedFloat protectedHealth = new RaidProtectedFloat(0);
        readonly RaidProtectedFloat protectedMana = new RaidProtectedFloat(0);
        /// <summary>
        /// Reads and writes pass through the protected value. The setter is private, so health only
        /// changes through methods here such as Damage, Heal, TickRecovery, Absorb and
        /// RestoreVitals.
        /// </summary>
        public float Health
        {
            get => protectedHealth.Value;
            private set => protectedHealth.Value = value;
        }

        /// <summary>
        /// Same pattern as Health. Mana only goes up in TickRecovery and RestoreVitals and only
        /// goes down in SpendMana.
        /// </summary>
        public float Mana
        {
            get => protectedMana.Value;
            private set => protectedMana.Value = value;
        }

        public float TotalDamageTaken { get; private set; }
        public float LastAttackDamage { get; private set; }
        public bool LastAttackCritical { get; private set; }
        /// <summary>
        /// Update sets frenzyRemaining to 8 seconds when satiety runs out and counts it down each
        /// frame, so this turns false on the frame the timer reaches zero.
        /// </summary>
        public bool Frenzy => frenzyRemaining > 0;
        public float FrenzyRemaining => frenzyRemaining;
        public bool PermanentlyDead { get; private set; }
        /// <summary>
        /// Covers both the permanent end of a run and the three-second respawn countdown that
        /// Damage starts. Any check of Dead therefore also blocks healing, mana spending and damage
        /// during respawn.
        /// </summary>
        public bool Dead => PermanentlyDead || deathRemaining > 0;
        public bool Paused { get; private set; }
        public float AttackFlash { get; private set; }
        /// <summary>
        /// Measured against scaled Time.time, so a pause freezes the 1.1-second indicator window as
        /// well.
        /// </summary>
        public bool EvasionVisible => Time.time < evasionUntil;
        public void ShowEvasion() => evasionUntil = Time.time + 1.1f;
        /// <summary>
        /// At the home clearing this always reports zero. Elsewhere it counts non-null enemies that
        /// are both alive and available, and that count includes the boss because the boss is also
        /// in Enemies.
        /// </summary>
        public int AliveCount =>
            Opening != null && Opening.AtHome ? 0
                : Enemies.FindAll(e => e != null && e.Alive && e.Available).Count;
        public RaidEnemy Boss { get; private set; }
        /// <summary>
        /// Returns zero until Abilities is added partway through Initialize.
        /// </summary>
        public float SkillCooldown => Abilities == null ? 0f : Abilities.Cooldown(RaidTalent.WardenShockwave);
        public Transform AvatarRoot => model;
        public Transform LeftLeg => leftLeg;
        public Transform RightLeg => rightLeg;

        /// <summary>
        /// The initialized flag makes any repeated call to Initialize return at once.
        /// </summary>
        void Start() => Initialize();

        public void Initialize()
        {
            if (initialized) return;
            // Only in debug builds do the static ForceRaidTestMode flag or a -raid-smoke-test
            // command-line argument switch the opening chapter off. This happens before anything
            // reads it, so Home, Opening and Expeditions are never created for that run.
            if (Debug.isDebugBuild &&
                (ForceRaidTestMode ||
                 System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-raid-smoke-test") >= 0))
                OpeningChapter = false;
            if (OpeningChapter) Progress.BeginOpening();
            Application.targetFrameRate = 60;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            // BuildWorld runs before any component is added, so Dungeon, Hero, View, Boss and
            // Enemies are already set when each component receives this object. SyncTransforms
            // then pushes the freshly placed objects into the physics scene.
            BuildWorld();
            Physics.SyncTransforms();
            // Vitals start at the maxima that Progress reports, read after BeginOpening may have
            // changed them.
            Health = Progress.MaxHealth;
            Mana = Progress.MaxMana;
            // Absorb and the Escape handling in Update fetch this HUD with GetComponent, so it
            // must live on this same GameObject.
            gameObject.AddComponent<RaidHud>().World = this;
            Abilities = gameObject.AddComponent<RaidAbilities>();
            Abilities.Initialize(this);
            Goddess = gameObject.AddComponent<RaidGoddess>();
            Goddess.Initialize(this);
            ElfRescue = gameObject.AddComponent<RaidElfRescue>();
            ElfRescue.Initialize(this);
            Ascension = gameObject.AddComponent<RaidAscension>();
            Ascension.Initialize(this);
            Inventory = gameObject.AddComponent<RaidInventory>();
            Inventory.Initialize(this);
            Settlement = gameObject.AddComponent<RaidSettlement>();
            Settlement.Initialize(this);
            // These three exist only in the opening chapter and stay null otherwise. That is why
            // the code here checks Opening and Expeditions for null.
            if (OpeningChapter)
            {
                Home = new GameObject("Домашняя лесная поляна").AddComponent<RaidHome>();
                Home.transform.SetParent(transform, false);
                Home.Initialize(this);
                Opening = gameObject.AddComponent<RaidOpening>();
                Opening.Initialize(this);
                Expeditions = gameObject.AddComponent<RaidExpeditions>();
                Expeditions.Initialize(this);
            }
            initialized = true;
            if (Opening != null) Opening.PrepareLevelTenTestSession();
            HealingCircles = gameObject.AddComponent<RaidHealingCircles>();
            HealingCircles.Initialize(this);
            Cinematics = gameObject.AddComponent<RaidCinematics>();
            Cinematics.Initialize(this);
            Security = gameObject.AddComponent<RaidSessionProtection>();
            Security.Initialize(this);
            // The boot cinematic starts last, once every component exists. While any cinematic is
            // visible, Update clears input and does nothing else.
            Cinematics.BeginBoot();
        }

        Material Mat(string label, Color color)
        {
            // Falls back to the Standard shader when SurfaceShader is unassigned. Each call
            // creates a new material instance.
            var m = new Material(SurfaceShader != null ? SurfaceShader : Shader.Find("Standard")) { name = label,
                color = color };
            // _Glossiness is the Standard shader's smoothness property, and .12 keeps the surfaces
            // mostly matte.
            m.SetFloat("_Glossiness", .12f);
            return m;
        }

        /// <summary>
        /// Builds a named primitive under the parent. Position and scale are local to that parent,
        /// and the material is shared rather than copied per renderer.
        /// </summary>
        public GameObject Shape(string label, PrimitiveType type, Transform parent,
            Vector3 position, Vector3 scale, Material material, bool collision = false)
        {
            var o = GameObject.CreatePrimitive(type);
            o.name = label;
            o.transform.SetParent(parent, false);
            o.transform.localPosition = position;
            o.transform.localScale = scale;
            o.GetComponent<Renderer>().sharedMaterial = material;
            var col = o.GetComponent<Collider>();
            // Destroy would wait until the end of the frame, leaving the collider active for any
            // physics query made in the meantime, such as right after the SyncTransforms in
            // Initialize. DestroyImmediate removes it now.
            if (!collision) Object.DestroyImmediate(col);
            return o;
        }

        void BuildWorld()
        {
            bone = Mat("Старая кость", new Color(.83f, .79f, .65f));
            steel = Mat("Проклятый металл", new Color(.26f, .42f, .43f));
            dark = Mat("Уголь", new Color(.08f, .105f, .12f));
            cloth = Mat("Багряная ткань", new Color(.37f, .12f, .13f));
            stone = Mat("Камень", new Color(.38f, .42f, .39f));
            wood = Mat("Дерево", new Color(.22f, .17f, .12f));
            red = Mat("Кровавое свечение", new Color(.8f, .2f, .1f));

            // Linear fog runs from 36 to 80 units. The camera's background later takes the same
            // fog colour and its far plane is 110, so distant geometry blends into the background.
            RenderSettings.ambientLight = new Color(.30f, .36f, .40f);
            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(.055f, .075f, .085f);
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = 36;
            RenderSettings.fogEndDistance = 80;
            var sun = new GameObject("Свет катакомб").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(48, -35, 0);
            sun.color = new Color(.65f, .77f, .89f);
            sun.intensity = .85f;
            sun.shadows = LightShadows.Soft;
            // These are global QualitySettings values, so they stay in effect after this object is
            // gone.
            QualitySettings.shadowDistance = 48;
            QualitySettings.pixelLightCount = 2;

            Dungeon = new RaidDungeonLayout();
            var floor = Shape("Основание подземелья", PrimitiveType.Cube, transform,
                new Vector3(0, -.4f, 0), new Vector3(122, .7f, 102),
                Mat("Тьма", new Color(.035f, .045f, .05f)), true);
            // Passing collision as true keeps the cube's own BoxCollider; the check only adds one
            // if it is missing. The slab's top sits at y = -.05, just under the hero's start
            // height of .1.
            if (floor.GetComponent<BoxCollider>() == null) floor.AddComponent<BoxCollider>();

            Dungeon.BuildGeometry(transform, Mat("Плиты пола", new Color(.33f, .36f, .34f)),
                Mat("Вытертые плиты", new Color(.29f, .32f, .31f)),
                Mat("Стены", new Color(.18f, .22f, .24f)), Mat("Кромка кладки", new Color(.30f, .34f, .35f)));

            var fire = Mat("Огонь жаровен", new Color(1, .46f, .11f));
            // The _EMISSION keyword must be on for the Standard shader to use _EmissionColor.
            // Doubling the colour pushes its channels above 1 for a stronger glow.
            fire.EnableKeyword("_EMISSION"); fire.SetColor("_EmissionColor", new Color(1, .27f, .04f) * 2);
            // Each room gets a brazier bowl and flame 3 units left of and 3 units forward of its
            // centre, with a point light 2.8 above them. It also gets up to two pieces of column
            // debris at (±4, 0, -4), skipped wherever CanOccupy reports that a .65 radius does not
            // fit.
            for (int i = 0; i < Dungeon.Rooms.Count; i++)
            {
                var room = Dungeon.ToWorld(Dungeon.Rooms[i]);
                var corner = room + new Vector3(-3, 0, 3);
                Shape("Чаша жаровни", PrimitiveType.Cylinder, transform,
                    corner + Vector3.up * .9f, new Vector3(.7f, .9f, .7f), dark);
                Shape("Пламя", PrimitiveType.Sphere, transform,
                    corner + Vector3.up * 1.9f, new Vector3(.45f, .8f, .45f), fire);
                var light = new GameObject("Тёплый свет").AddComponent<Light>();
                light.transform.SetParent(transform);
                light.transform.position = corner + Vector3.up * 2.8f;
                light.type = LightType.Point;
                light.range = 13;
                light.intensity = 2;
                light.color = new Color(1, .55f, .22f);
                light.shadows = LightShadows.None;
                foreach (int side in new[] { -1, 1 })
                {
                    var p = room + new Vector3(side * 4, 0, -4);
                    if (!Dungeon.CanOccupy(p, .65f)) continue;
                    Shape("Обломок колонны", PrimitiveType.Cylinder, transform,
                        p + Vector3.up * .7f, new Vector3(.8f, .7f, .8f), stone);
                    Shape("Каменные обломки", PrimitiveType.Cube, transform,
                        p + new Vector3(.6f, .15f, .4f), new Vector3(.8f, .3f, .5f), stone);
                }
            }

            Shape("Круг пробуждения", PrimitiveType.Cylinder, transform,
                Dungeon.Start + Vector3.up * .04f, new Vector3(4, .04f, 4), dark);
            Shape("Знак пробуждения", PrimitiveType.Cylinder, transform,
                Dungeon.Start + Vector3.up * .085f, new Vector3(3.3f, .01f, 3.3f), steel);
            var bossMark = Mat("Знак зала босса", new Color(.45f, .17f, .13f));
            Shape("Ритуальный круг зала босса", PrimitiveType.Cylinder, transform,
                Dungeon.BossRoomCenter + Vector3.up * .025f, new Vector3(10, .02f, 10), bossMark);
            Shape("Центр арены босса", PrimitiveType.Cylinder, transform,
                Dungeon.BossRoomCenter + Vector3.up * .05f, new Vector3(8.5f, .015f, 8.5f), dark);
            foreach (int side in new[] { -1, 1 })
                Shape("Обелиск зала босса", PrimitiveType.Cube, transform,
                    Dungeon.BossRoomCenter + new Vector3(side * 8, 1.5f, -6), new Vector3(1, 3, 1), bossMark);

            // The CharacterController sits on Hero and the visible body goes under model, a child
            // of Hero. A height of 2.1 centred at 1.05 puts the capsule's bottom exactly at the
            // Hero pivot.
            Hero = new GameObject("Игрок — скелет").transform;
            Hero.SetParent(transform);
            Hero.position = Dungeon.Start + Vector3.up * .1f;
            controller = Hero.gameObject.AddComponent<CharacterController>();
            controller.height = 2.1f;
            controller.radius = .38f;
            controller.center = Vector3.up * 1.05f;
            model = new GameObject("Скелет").transform;
            model.SetParent(Hero, false);
            BuildSkeleton();
            // The shockwave ring starts hidden. EmitWardenShockwave shows it, and Update grows it
            // and hides it again after .4 seconds.
            playerWave = RaidEnemy.CreateRing(this, Hero, "Ударная волна игрока",
                new Color(.25f, .9f, .95f));
            playerWave.gameObject.SetActive(false);
            var swordLight = new GameObject("Свет меча").AddComponent<Light>();
            swordLight.transform.SetParent(Hero, false);
            swordLight.transform.localPosition = Vector3.up * 3;
            swordLight.type = LightType.Point;
            swordLight.color = new Color(.44f, .77f, .82f);
            swordLight.range = 10;
            swordLight.intensity = 1.5f;

            // The MainCamera tag lets Camera.main resolve to this camera. The starting offset (0,
            // 19, -14) at a 53-degree pitch matches the dungeon follow offset in LateUpdate, so
            // the first frames do not slide.
            View = new GameObject("Raid Camera").AddComponent<Camera>();
            View.tag = "MainCamera";
            View.gameObject.AddComponent<AudioListener>();
            View.fieldOfView = 43;
            View.nearClipPlane = .1f;
            View.farClipPlane = 110;
            View.backgroundColor = RenderSettings.fogColor;
            View.transform.position = Hero.position + new Vector3(0, 19, -14);
            View.transform.rotation = Quaternion.Euler(53, 0, 0);

            // Places three enemies per room across rooms 0 to 11 (roomIndex = i / 3) and skips the
            // boss room, so Dungeon.Rooms needs at least twelve entries. Offsets by i % 3 are 0 →
            // (-3, 0, 3), 1 → (3, 0, 3), 2 → (3, 0, -3); for example, i = 5 goes in room 1 at (3,
            // 0, -3). Room 0 instead lines its three up at x = 5 with z = -3, 0, 3. The first of
            // each trio gets true for the fourth Initialize argument.
            for (int i = 0; i < 36; i++)
            {
                int roomIndex = i / 3;
                if (roomIndex == RaidDungeonLayout.BossRoomIndex) continue;
                var home = Dungeon.ToWorld(Dungeon.Rooms[roomIndex]);
                var offset = new Vector3(i % 3 == 0 ? -3 : 3, 0, i % 3 == 2 ? -3 : 3);
                if (roomIndex == 0) offset = new Vector3(5, 0, (i % 3 - 1) * 3);
                var enemy = new GameObject("Разбойник " + (i + 1)).AddComponent<RaidEnemy>();
                enemy.transform.SetParent(transform);
                enemy.Initialize(this, home + offset, i % 3 == 0, cloth, wood, stone, dark, bone, false, OpeningChapter);
                Enemies.Add(enemy);
            }
            // The boss is also appended to Enemies, so Nearest, the shockwave and the respawn loop
            // treat it like any other enemy, while Boss keeps a direct reference to it.
            Boss = new GameObject("Надзиратель катакомб").AddComponent<RaidEnemy>();
            Boss.transform.SetParent(transform);
            Boss.Initialize(this, Dungeon.BossRoomCenter, true, cloth, wood, stone, dark, bone, true, false);
            Enemies.Add(Boss);
        }

        void BuildSkeleton()
        {
            Shape("Таз", PrimitiveType.Cube, model, new Vector3(0, .87f, 0), new Vector3(.48f, .20f, .28f), bone);
            Shape("Позвоночник", PrimitiveType.Cylinder, model, new Vector3(0, 1.2f, 0), new Vector3(.10f, .33f, .10f), bone);
            // Four rib cubes stack .13 apart and narrow by .035 each. The top one (i = 3) sits at
            // y = 1.54 with a width of .465.
            for (int i = 0; i < 4; i++)
                Shape("Рёбра", PrimitiveType.Cube, model, new Vector3(0, 1.15f + i * .13f, .015f),
                    new Vector3(.57f - i * .035f, .065f, .26f), bone);
            Shape("Череп", PrimitiveType.Sphere, model, new Vector3(0, 1.91f, 0), new Vector3(.48f, .53f, .43f), bone);
            Shape("Челюсть", PrimitiveType.Cube, model, new Vector3(0, 1.72f, .07f), new Vector3(.30f, .12f, .28f), bone);
            for (int side = -1; side <= 1; side += 2)
            {
                Shape("Глазницы", PrimitiveType.Sphere, model, new Vector3(side * .105f, 1.94f, .19f),
                    new Vector3(.13f, .14f, .08f), dark);
                Shape("Огонь глаз", PrimitiveType.Sphere, model, new Vector3(side * .105f, 1.94f, .23f),
                    new Vector3(.05f, .06f, .03f), red);
                Shape("Плечо", PrimitiveType.Cylinder, model, new Vector3(side * .39f, 1.35f, 0),
                    new Vector3(.12f, .29f, .12f), bone);
                // Each leg is an empty pivot at hip height .86 with the bone and foot hung below
                // it, so Update swings the whole leg by rotating only the pivot about X. The side
                // loop runs -1 then 1, filling leftLeg first and rightLeg second.
                var leg = new GameObject("Нога").transform; leg.SetParent(model, false);
                leg.localPosition = new Vector3(side * .18f, .86f, 0);
                Shape("Кость ноги", PrimitiveType.Cylinder, leg, new Vector3(0, -.37f, 0), new Vector3(.13f, .35f, .13f), bone);
                Shape("Стопа", PrimitiveType.Cube, leg, new Vector3(0, -.78f, .07f), new Vector3(.19f, .12f, .33f), bone);
                if (side < 0) leftLeg = leg; else rightLeg = leg;
            }
            Shape("Плащ", PrimitiveType.Cube, model, new Vector3(0, 1.24f, -.19f), new Vector3(.62f, .66f, .08f), cloth);
            sword = new GameObject("Меч чревоугодия").transform; sword.SetParent(model, false);
            sword.localPosition = new Vector3(.48f, 1.2f, .17f);
            // With a prefab, the prefab is instantiated under a grip that is turned 90 degrees
            // about X and placed at the hilt offset. Otherwise the blade is assembled from four
            // cubes at matching offsets, and HeldSwordModel stays null.
            if (SwordModelPrefab != null)
            {
                var hand = new GameObject("Хват меча").transform; hand.SetParent(sword, false);
                hand.localPosition = new Vector3(0, .25f, -.30f); hand.localRotation = Quaternion.Euler(90, 0, 0);
                HeldSwordModel = Object.Instantiate(SwordModelPrefab, hand, false);
            }
            else
            {
                Shape("Клинок", PrimitiveType.Cube, sword, new Vector3(0, .25f, .48f), new Vector3(.20f, .12f, 1.22f), dark);
                Shape("Лезвие", PrimitiveType.Cube, sword, new Vector3(.10f, .25f, .48f), new Vector3(.045f, .13f, 1.22f), steel);
                Shape("Гарда", PrimitiveType.Cube, sword, new Vector3(0, .25f, -.12f), new Vector3(.53f, .12f, .12f), steel);
                Shape("Рукоять", PrimitiveType.Cube, sword, new Vector3(0, .25f, -.30f), new Vector3(.11f, .11f, .30f), cloth);
            }
            // The club is built now but left inactive. EquipClub, EquipSword and HideWeapons
            // switch it on and off against the sword.
            heldClub = new GameObject("Дубинка героя").transform;
            heldClub.SetParent(model, false);
            heldClub.localPosition = new Vector3(.48f, 1.2f, .30f);
            var handle = Shape("Деревянная дубинка", PrimitiveType.Cylinder, heldClub,
                new Vector3(0, .10f, .30f), new Vector3(.23f, .55f, .23f), wood);
            handle.transform.localRotation = Quaternion.Euler(65, 0, 0);
            heldClub.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears the timers and every input flag. PermanentlyDead keeps Dead true and makes Update
        /// return before movement, so only Restart, which reloads the scene, starts play again.
        /// </summary>
        public void EndRunPermanently()
        {
            PermanentlyDead = true;
            Health = 0;
            deathRemaining = 0;
            frenzyRemaining = 0;
            MoveInput = Vector2.zero;
            AttackHeld = DodgeRequested = SkillRequested = false;
            Notify("Надзиратель уничтожил вас. Этот забег завершён навсегда.");
        }

        // Equipping a weapon adds only the change in maximum health to current health.
        public void EquipWeapon(string id)
        {
            // Only the change in maximum health is applied. Example: max 100 and health 60; an
            // equip that raises max to 120 gives min(120, 60 + 20) = 80, while one that lowers max
            // to 90 gives min(90, 60 - 10) = 50. If Progress refuses the equip, nothing changes.
            var beforeMaxHealth = Progress.MaxHealth;
            if (!Progress.EquipWeapon(id)) return;
            Health = Mathf.Min(Progress.MaxHealth, Health + Progress.MaxHealth - beforeMaxHealth);
            // Any previous axe or spear is destroyed first, including when switching back to the
            // sword.
            if (alternateWeapon != null) Destroy(alternateWeapon.gameObject);
            if (id == "sword") { EquipSword(); return; }
            HideWeapons();
            // Only "axe" gets the short shaft and wide blade; every other id that is not "sword"
            // gets the long shaft and point. The weapon is parented to model at the club's
            // position, so the swing rotation and the ghoul repositioning apply to it too.
            alternateWeapon = new GameObject(id == "axe" ? "Топор героя" : "Копьё героя").transform;
            alternateWeapon.SetParent(heldClub.parent, false);
            alternateWeapon.localPosition = heldClub.localPosition;
            // Two new materials are created on each equip rather than reusing the shared ones.
            var shader = SurfaceShader != null ? SurfaceShader : Shader.Find("Standard");
            var m = new Material(shader) { color = new Color(.6f, .65f, .7f) };
            var wood = new Material(shader) { color = new Color(.3f, .2f, .1f) };
            Shape("Древко", PrimitiveType.Cylinder, alternateWeapon, new Vector3(0, 0, .45f),
                new Vector3(.1f, id == "axe" ? .6f : 1.1f, .1f), wood).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Shape(id == "axe" ? "Лезвие" : "Наконечник", PrimitiveType.Cube, alternateWeapon,
                new Vector3(0, 0, id == "axe" ? 1.0f : 1.65f),
                id == "axe" ? new Vector3(.65f, .12f, .40f) : new Vector3(.18f, .12f, .55f), m);
        }

        public void EquipClub()
        {
            heldClub.gameObject.SetActive(true);
            sword.gameObject.SetActive(false);
        }

        public void EquipSword()
        {
            heldClub.gameObject.SetActive(false);
            sword.gameObject.SetActive(true);
        }

        public void HideWeapons()
        {
            heldClub.gameObject.SetActive(false);
            sword.gameObject.SetActive(false);
        }

        /// <summary>
        /// An enabled CharacterController overrides directly assigned transform positions, so it is
        /// disabled around the move. SyncTransforms then makes the new position visible to physics
        /// queries in the same frame.
        /// </summary>
        public void TeleportHero(Vector3 position)
        {
            controller.enabled = false;
            Hero.position = position;
            controller.enabled = true;
            Physics.SyncTransforms();
        }

        public void RestoreHealth() => Health = Progress.MaxHealth;

        /// <summary>
        /// Returns the health actually gained. Example: health 90, max 100, amount 25 gives 10.
        /// Returns zero while dead or for non-positive amounts.
        /// </summary>
        public float Heal(float amount)
        {
            if (Dead || amount <= 0) return 0f;
            float before = Health;
            Health = Mathf.Min(Progress.MaxHealth, Health + amount);
            return Health - before;
        }
        /// <summary>
        /// Only lowers health to the current maximum and never raises it, for use after the maximum
        /// has dropped.
        /// </summary>
        public void ClampHealth() => Health = Mathf.Min(Health, Progress.MaxHealth);

        /// <summary>
        /// Enemies is readonly, so it is cleared and refilled in place; anything holding the list
        /// sees the new contents. Nothing is destroyed here.
        /// </summary>
        public void ReplaceDungeon(RaidDungeonLayout layout, List<RaidEnemy> enemies, RaidEnemy boss)
        {
            Dungeon = layout;
            Enemies.Clear(); Enemies.AddRange(enemies);
            Boss = boss;
        }

        public void ApplyGhoulAppearance()
        {
            // The child-name check makes a repeated call do nothing. Sword, club and alternate
            // weapon are all moved to (.52, .65, .6) so the three stay aligned.
            if (!Progress.IsGhoul || model.Find("Тело гуля") != null) return;
            RaidGhoulAppearance.Build(this, model, leftLeg, rightLeg);
            sword.localPosition = new Vector3(.52f, .65f, .6f);
            heldClub.localPosition = sword.localPosition;
            if (alternateWeapon != null) alternateWeapon.localPosition = sword.localPosition;
            Hero.name = "Игрок — гуль";
            model.name = "Гуль";
        }

        public void ApplyHigherAppearance()
        {
            // Form 0 means no advanced form. Form 1 is green with a wider 1.1 torso, form 2
            // grey-green, and any other value purple. Only form 3 adds the two ears. The
            // child-name check prevents building the body twice.
            if (Progress.AdvancedForm == 0 || model.Find("Высшая форма") != null) return;
            var body = new GameObject("Высшая форма").transform; body.SetParent(model, false);
            var material = Mat("Кожа новой формы", Progress.AdvancedForm == 1
                ? new Color(.28f, .4f, .17f) : Progress.AdvancedForm == 2 ? new Color(.53f, .56f, .49f)
                : new Color(.29f, .24f, .38f));
            Shape("Торс", PrimitiveType.Capsule, body, new Vector3(0, 1.1f, 0),
                new Vector3(Progress.AdvancedForm == 1 ? 1.1f : .7f, .8f, .6f), material);
            Shape("Голова", PrimitiveType.Sphere, body, new Vector3(0, 2.02f, 0), new Vector3(.55f, .65f, .5f), material);
            if (Progress.AdvancedForm == 3)
                for (int side = -1; side <= 1; side += 2)
                    Shape("Острое ухо", PrimitiveType.Cube, body, new Vector3(side * .37f, 2.1f, 0),
                        new Vector3(.4f, .12f, .1f), material);
            model.name = Progress.FormName; Hero.name = "Игрок — " + Progress.FormName;
        }

        void Update()
        {
            // Runs even before initialization. It clears every input each frame so a button held
            // during a cinematic does not act the moment it ends.
            if (CinematicVisible)
            {
                MoveInput = Vector2.zero; AttackHeld = false; DodgeRequested = false; SkillRequested = false;
                return;
            }
            // While tampering is flagged or the session-protection screen is up or blocking, the
            // whole frame is skipped, Escape included.
            if (!initialized || RaidDataGuard.Tampered ||
                (Security != null && (Security.Visible || Security.Blocked))) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape closes the first open screen in this order: settlement, inventory,
                // expanded map, king's ring scene, expedition selector. Only when none is open
                // does it toggle pause.
                if (Settlement.BlocksControls) Settlement.Close();
                else if (Inventory.BlocksControls) Inventory.Close();
                else if (MapExpanded)
                    GetComponent<RaidHud>().SetMapMode(RaidMapMode.Hidden);
                else if (Expeditions != null && Expeditions.KingsRingSceneVisible)
                    Expeditions.CloseKingsRingScene();
                else if (Expeditions != null && Expeditions.SelectorVisible)
                    Expeditions.Close();
                else TogglePause();
            }
            // Returning here freezes every timer below, including the death and frenzy countdowns,
            // while these screens are up.
            if (Paused || PermanentlyDead || MapExpanded || Inventory.BlocksControls ||
                Ascension.Visible)
                return;
            if (Opening != null && Opening.ControlsLocked)
            {
                MoveInput = Vector2.zero; AttackHeld = false; DodgeRequested = false; SkillRequested = false;
                return;
            }
            // Read once per frame. It also covers screens not handled above, such as the goddess
            // or elf rescue, in which case timers keep running but input is ignored.
            bool locked = ControlsLocked;
            float dt = Time.deltaTime;
            // Cooldowns are allowed to go negative; every check compares them against zero.
            attackCooldown -= dt;
            dodgeCooldown -= dt;
            AttackFlash = Mathf.Max(0, AttackFlash - dt);
            if (waveRemaining > 0)
            {
                waveRemaining -= dt;
                // Lerp runs from 1 at the start (waveRemaining = .4) to ShockwaveRadius at the
                // end, so the ring expands outward over .4 seconds and then hides.
                RaidEnemy.SetRingRadius(playerWave, Mathf.Lerp(RaidEnemy.ShockwaveRadius, 1, waveRemaining / .4f));
                if (waveRemaining <= 0) playerWave.gameObject.SetActive(false);
            }
            noticeRemaining -= dt;
            // Once a notification's four seconds run out, the notice falls back to a status line
            // chosen by location and level limit, rewritten every frame after that.
            if (noticeRemaining <= 0)
                Notice = Opening != null && Opening.AtHome
                    ? "ДОМАШНЯЯ ПОЛЯНА · Костёр и место для будущего поселения"
                    : Progress.AtLevelLimit
                        ? "Предел уровня достигнут · Скелеты больше не возрождаются · Идите к боссу"
                        : "ПРОСТОЙ РЕЙД · Обычные враги возвращаются · Босс появляется один раз";

            if (Dead)
            {
                deathRemaining -= dt;
                if (deathRemaining <= 0)
                {
                    // Inside an expedition raid, death hands over to Opening and skips the local
                    // respawn. Expeditions is only created together with Opening, so Opening is
                    // set here.
                    if (Expeditions != null && Expeditions.InRaid)
                    {
                        Opening.ReturnAfterRaidDeath();
                        return;
                    }
                    controller.enabled = false;
                    // Respawns at the home spawn or the dungeon start with full health and sends
                    // every enemy home. Mana and progress stay as they are.
                    Hero.position = Opening != null && Opening.AtHome
                        ? Home.Spawn : Dungeon.Start + Vector3.up * .1f;
                    controller.enabled = true;
                    Health = Progress.MaxHealth;
                    foreach (var enemy in Enemies) enemy.ReturnHome();
                    Notify("Вы снова поднялись. Накопленные характеристики сохранены.");
                }
                return;
            }
            TickRecovery(dt);
            // Progress only gets its peaceful tick outside frenzy.
            if (!Frenzy) Progress.TickPeaceful(dt, IsFarmTerritory);
            // Frenzy starts only with gluttony learned, satiety tracking active and satiety at or
            // below zero, and it lasts 8 seconds.
            if (Progress.HasGluttony && Progress.SatietyActive &&
                Progress.Satiety <= 0 && !Frenzy)
            {
                frenzyRemaining = 8f;
                Notify("БЕШЕНСТВО — герой охотится сам. После него будет откат поглощённых статов.");
            }
            // Keyboard axes and the MoveInput field are added together so both sources work at
            // once. ClampMagnitude below caps the sum at length 1.
            Vector2 raw = locked ? Vector2.zero : new Vector2(
                Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
            Vector3 move = locked ? Vector3.zero : new Vector3(
                MoveInput.x + raw.x, 0, MoveInput.y + raw.y);
            bool attacking = !locked && (AttackHeld || Input.GetKey(KeyCode.Space));
            if (Frenzy)
            {
                frenzyRemaining -= dt;
                // During frenzy the player's movement input is replaced. The hero heads for the
                // nearest enemy within 100 units, stops within 1.65 when the line is clear, and
                // attacks every frame.
                var target = Nearest(100f);
                move = target == null ? Vector3.zero : FrenzyDirection(target, dt);
                move.y = 0;
                if (target != null && Vector3.Distance(Hero.position, target.transform.position) < 1.65f
                    && Dungeon.LineClear(Hero.position, target.transform.position)) move = Vector3.zero;
                attacking = true;
                // Runs once, on the frame the timer crosses zero. Raising satiety to at least 20
                // keeps the start check above from opening a new frenzy next frame.
                if (!Frenzy) { Progress.ApplyFrenzyPenalty(); Health = Mathf.Min(Health, Progress.MaxHealth);
                    Progress.Satiety = Mathf.Max(Progress.Satiety, 20f); Notify("Откат: потеряна половина поглощённых статов и текущего опыта."); }
            }
            move = Vector3.ClampMagnitude(move, 1);
            // Dodging needs the ghoul form and is never allowed during frenzy. It moves along the
            // current input, or along the hero's facing when input is near zero, for .2 seconds,
            // with a 2.3-second cooldown.
            if (DodgeUnlocked && !locked && (DodgeRequested || Input.GetKeyDown(KeyCode.LeftShift)) &&
                dodgeCooldown <= 0 && !Frenzy)
            {
                dodgeDirection = move.sqrMagnitude > .1f ? move : Hero.forward;
                dodgeRemaining = .20f; dodgeCooldown = 2.3f;
            }
            DodgeRequested = false;
            if (dodgeRemaining > 0) { dodgeRemaining -= dt; move = dodgeDirection; }
            // Speed is 15 while dodging and 6.4 otherwise, plus a constant 10 downward. At dt =
            // 1/60 with full input, that is .107 units horizontally per frame.
            controller.Move((move * (dodgeRemaining > 0 ? 15f : 6.4f) + Vector3.down * 10) * dt);
            if (move.sqrMagnitude > .01f)
                Hero.rotation = Quaternion.Slerp(Hero.rotation,
                    Quaternion.LookRotation(move), dt * 15f);
            // The step phase advances 12 radians per second at full speed. The legs swing in
            // opposite directions with up to 27 degrees, scaled by input strength.
            step += dt * move.magnitude * 12f;
            leftLeg.localRotation = Quaternion.Euler(Mathf.Sin(step) * 27 * move.magnitude, 0, 0);
            rightLeg.localRotation = Quaternion.Euler(-Mathf.Sin(step) * 27 * move.magnitude, 0, 0);

            // In the opening chapter, attacks need the club or gluttony. Swing is paced by
            // attackCooldown.
            if (attacking && attackCooldown <= 0 && (Opening == null || Opening.HasClub || Progress.HasGluttony))
                Swing();
            if (!locked && (SkillRequested || Input.GetKeyDown(KeyCode.F)))
                TryUseWardenShockwave();
            // Like DodgeRequested, this flag is cleared every frame, so a request made through the
            // field lasts only one frame.
            SkillRequested = false;

            // AttackFlash falls from .25 to 0 after a swing, so the yaw sweeps from 55 to -85
            // degrees and then snaps back to 0. Club and alternate weapon copy the sword's
            // rotation.
            sword.localRotation = Quaternion.Euler(0, AttackFlash > 0
                ? Mathf.Lerp(-85, 55, AttackFlash / .25f) : 0, 0);
            heldClub.localRotation = sword.localRotation;
            if (alternateWeapon != null) alternateWeapon.localRotation = sword.localRotation;
        }

        void LateUpdate()
        {
            // Special screens take the camera in this order: settlement site selection, ascension,
            // elf rescue, goddess, king's ring. Each returns early and skips the follow camera.
            if (View == null || Hero == null) return;
            if (Settlement != null && Settlement.Selecting)
            {
                View.fieldOfView = 55;
                // Looks straight down from 75 units above the home centre.
                View.transform.position = Home.Center + new Vector3(0, 75, -5);
                View.transform.rotation = Quaternion.Euler(90, 0, 0);
                return;
            }
            if (Ascension != null && Ascension.Visible)
            {
                var focus = Hero.position + Vector3.up * 1.2f;
                View.fieldOfView = 42;
                View.transform.position = focus + new Vector3(3.0f, 2.0f, -4.0f);
                View.transform.LookAt(focus);
                return;
            }
            if (ElfRescue != null && ElfRescue.Visible)
            {
                var focus = Dungeon.BossRoomCenter + new Vector3(3, 1.3f, 0);
                View.fieldOfView = 45;
                View.transform.position = focus + new Vector3(0, 5, -9);
                View.transform.LookAt(focus);
                return;
            }
            if (Goddess != null && Goddess.Visible)
            {
                var focus = Hero.position + new Vector3(1.2f, 1.4f, 1.0f);
                View.fieldOfView = 45;
                View.transform.position = focus + new Vector3(0, 5, -8);
                View.transform.LookAt(focus);
                return;
            }
            if (Expeditions != null && Expeditions.KingsRingSceneVisible)
            {
                var focus = Hero.position + Vector3.up * 1.25f;
                View.fieldOfView = 40;
                View.transform.position = focus + new Vector3(3.4f, 1.35f, -4.5f);
                View.transform.LookAt(focus);
                // The second LookAt aims 1.2 units to the camera's right of the hero, which shifts
                // the hero left of the frame centre.
                View.transform.LookAt(focus + View.transform.right * 1.2f);
                return;
            }
            // Follows the opening's camera focus when it sets one, otherwise the hero. The home
            // clearing uses a higher, farther offset.
            var target = Opening != null && Opening.CameraFocus.HasValue
                ? Opening.CameraFocus.Value : Hero.position;
            var desired = target + (Opening != null && Opening.AtHome
                ? new Vector3(0, 28, -21) : new Vector3(0, 19, -14));
            // Exponential smoothing on unscaled time, so the camera still settles while the game
            // is paused. At 60 fps the factor is 1 - e^(-7/60) ≈ .11 of the remaining distance per
            // frame.
            View.transform.position = Vector3.Lerp(View.transform.position, desired,
                1f - Mathf.Exp(-Time.unscaledDeltaTime * 7f));
        }

        /// <summary>
        /// Shrinks range to each hit's distance, so every later candidate must be strictly closer.
        /// Returns null when no enemy is within range. Inactive, dead and unavailable enemies are
        /// skipped, and requireSight adds the dungeon line test.
        /// </summary>
        public RaidEnemy Nearest(float range, bool requireSight = false)
        {
            RaidEnemy near = null;
            foreach (var enemy in Enemies)
            {
                if (!enemy.Alive || !enemy.Available || !enemy.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(enemy.transform.position, Hero.position);
                if (d < range && (!requireSight || Dungeon.LineClear(Hero.position, enemy.transform.position)))
                { near = enemy; range = d; }
            }
            return near;
        }

        void Swing()
        {
            // The cooldown is spent even when no target is found.
            attackCooldown = Progress.AttackInterval;
            AttackFlash = .25f;
            // Reach is 4.1 with the spear in the opening chapter and 2.9 otherwise, and the target
            // must be in sight.
            var target = Nearest(Opening != null && Opening.SelectedWeapon == "spear" ? 4.1f : 2.9f, true);
            if (target != null)
            {
                var toTarget = target.transform.position - Hero.position;
                toTarget.y = 0;
                // Turns the hero flat on the ground plane to face the target before striking.
                if (toTarget.sqrMagnitude > .01f) Hero.rotation = Quaternion.LookRotation(toTarget);
                HitWithBasicAttack(target, RollAttackDamage(UnityEngine.Random.value),
                    UnityEngine.Random.value);
            }
        }

        /// <summary>
        /// Takes the roll as a parameter, so callers can supply their own roll. Example:
        /// AttackDamage 10 in frenzy is 13.5, a critical with a 2× multiplier makes it 27, and
        /// under 30% health with a BloodFury power of .5 it becomes 40.5.
        /// </summary>
        public float RollAttackDamage(float roll)
        {
            LastAttackCritical = Progress.Critical(roll);
            LastAttackDamage = Progress.AttackDamage * (Frenzy ? 1.35f : 1)
                               * (LastAttackCritical ? Progress.CriticalMultiplier : 1);
            if (Health < Progress.MaxHealth * .3f)
                LastAttackDamage *= 1 + Progress.EffectiveSkillPower(RaidTalent.BloodFury);
            if (LastAttackCritical) Notify("КРИТИЧЕСКИЙ УДАР");
            return LastAttackDamage;
        }

        /// <summary>
        /// Life steal is based on the damage the enemy reports as dealt. Poison applies only when
        /// that damage is positive and the enemy survived; its strength is a quarter of
        /// AttackDamage, and a negative poisonRoll disables it.
        /// </summary>
        public float HitWithBasicAttack(RaidEnemy enemy, float damage,
            float poisonRoll)
        {
            float dealt = enemy.Hit(damage, false);
            HealFromStrike(dealt);
            if (dealt > 0 && enemy.Alive && poisonRoll >= 0 &&
                poisonRoll < Progress.BasicPoisonChance)
                enemy.ApplyPoison(Progress.AttackDamage * .25f);
            return dealt;
        }

        public void TickRecovery(float seconds)
        {
            if (Dead || Paused || Opening != null && Opening.ControlsLocked)
                return;                              // Death/defeat must not be refunded by regeneration.
            // Negative durations are treated as zero, so regeneration never drains health or mana.
            seconds = Mathf.Max(0, seconds);
            Health = Mathf.Min(Progress.MaxHealth,
                Health + Progress.HealthRegenPerSecond * seconds);
            Mana = Mathf.Min(Progress.MaxMana,
                Mana + Progress.ManaRegenPerSecond * seconds);
        }

        // Rejects invalid/unready actions without spending mana.
        public bool SpendMana(float amount)
        {
            // A zero amount succeeds without changing mana, unless the player is dead or the game
            // is paused.
            if (amount < 0 || Dead || Paused || Mana < amount) return false;
            Mana -= amount;
            return true;
        }

        public void Absorb(RaidEnemy enemy)
        {
            // These snapshots are taken before AbsorbEnemy so the changes it makes can be measured
            // for the HUD and the notice.
            var before = Progress.MaxHealth;
            bool limited = Progress.AtLevelLimit;
            int xp = enemy.ExperienceReward;
            int needed = Progress.RequiredExperience;
            float beforeStrength = Progress.Strength;
            float beforeAbsorbedStrength = Progress.AbsorbedStrength;
            float beforeAbsorbedDexterity = Progress.AbsorbedDexterity;
            float beforeAbsorbedIntellect = Progress.AbsorbedIntellect;
            int level = Progress.AbsorbEnemy(xp, enemy.StrengthReward,
                enemy.FoodReward, enemy.DexterityReward, enemy.IntellectReward);
            float addedStrength = Progress.AbsorbedStrength - beforeAbsorbedStrength;
            float addedDexterity = Progress.AbsorbedDexterity - beforeAbsorbedDexterity;
            float addedIntellect = Progress.AbsorbedIntellect - beforeAbsorbedIntellect;
            // Without gluttony, the HUD shows the change in total strength and one experience
            // point. With gluttony, it shows the absorbed-strength change and the full reward. At
            // the level limit the experience shown is zero.
            GetComponent<RaidHud>().ShowReward(Progress.HasGluttony ? addedStrength
                : Progress.Strength - beforeStrength, addedDexterity, addedIntellect,
                limited ? 0 : Progress.HasGluttony ? xp : 1);
            // Kills past the level limit are recorded with zero experience.
            if (Expeditions != null) Expeditions.RecordKill(limited ? 0 : xp, needed);
            // A positive AbsorbEnemy result restores full health. Otherwise only the
            // maximum-health change is added, as in EquipWeapon.
            Health = level > 0 ? Progress.MaxHealth
                : Mathf.Min(Progress.MaxHealth, Health + Progress.MaxHealth - before);
            string levelText = level > 0 ? " · УРОВЕНЬ " + Progress.Level : "";
            Notify("ПОГЛОЩЕНО: +" + (limited ? 0 : xp) + " опыта · +"
                + addedStrength.ToString("0.##") + " силы"
                + (enemy.DexterityReward > 0 ? " · +" + addedDexterity.ToString("0.##") + " ловкости" : "")
                + (enemy.IntellectReward > 0 ? " · +" + addedIntellect.ToString("0.##") + " интеллекта" : "")
                + (Progress.SatietyActive ? " · +" + enemy.FoodReward + " сытости" : "") + levelText);
            // Notify replaces Notice, so without gluttony this shorter line is what is shown.
            // During the opening, before a weapon is chosen, the kill count is capped at the
            // level-1 requirement.
            if (!Progress.HasGluttony) Notify("+1 опыт"
                + (Opening != null && !Opening.HasChosenWeapon ? " · Скелетов побеждено: "
                + Mathf.Min(RaidProgress.ExperienceRequiredAt(1), Progress.Kills) + " / " + RaidProgress.ExperienceRequiredAt(1) : "") + levelText);
            // A boss tied to a location hands over its skill, the shockwave and, when it has one,
            // attack poison through ReceiveBossSkill. The reward text reports whether the skill
            // was gained, replaced or kept.
            if (enemy.IsBoss && enemy.Location != null)
            {
                float beforePower = Progress.SkillPower(enemy.Location.Talent);
                bool changedSkill = Progress.ReceiveBossSkill(enemy.Location.Talent, enemy.SkillPower);
                bool changedShockwave = Progress.ReceiveBossSkill(RaidTalent.WardenShockwave,
                    enemy.ShockwavePower);
                if (enemy.AttackPoisonPower > 0)
                    Progress.ReceiveBossSkill(RaidTalent.AttackPoison, enemy.AttackPoisonPower);
                Expeditions.LastReward = changedSkill
                    ? ((beforePower > 0 ? "Заменено умение: " : "Получено умение: ")
                       + enemy.Location.SkillName + " " + enemy.Location.PowerText(enemy.SkillRank) + ".")
                    : enemy.Location.SkillName + ": сохранена прежняя версия — она не слабее.";
                if (changedShockwave)
                    Expeditions.LastReward += " Волна: " + (Progress.ShockwaveMultiplier * 100).ToString("0") + "% урона.";
            }
            else if (enemy.IsBoss)
            {
                Progress.LearnAppraisal();
                Notify("БОСС ПОВЕРЖЕН · Получено умение «Оценка».");
            }
            if (Opening != null)
            {
                Opening.OnEnemyKilled(enemy);
                if (Progress.AtLevelLimit && !enemy.IsBoss)
                    Notify("Предел уровня " + Progress.LevelLimit + " достигнут. Скелеты больше не возрождаются. Идите к боссу.");
            }
        }

        /// <summary>
        /// Returns the health actually removed. It is zero while dead, paused, with controls
        /// locked, for non-positive amounts, and on any evasion.
        /// </summary>
        public float Damage(float amount, RaidEnemy attacker = null, bool magical = false)
        {
            if (Dead || Paused || ControlsLocked || amount <= 0) return 0;
            // Runs on every damaging call, before any evasion check.
            if (Opening != null) Opening.ObserveBossEntry();
            // Before the boss area is entered, ordinary enemies never land a hit.
            if (dodgeRemaining > 0 ||
                (Opening != null && !Opening.HasEnteredBossArea && attacker != null
                 && !attacker.IsBoss))
            {
                // Hits avoided during a dodge or before the boss area is entered show the evasion
                // indicator only when an attacker is given.
                if (attacker != null) ShowEvasion();
                return 0;
            }
            // The random dodge roll applies only to attacks from an enemy.
            if (attacker != null && Progress.Dodges(UnityEngine.Random.value))
            { ShowEvasion(); return 0; }
            // Physical damage scales by 1 - resistance: 20 damage at .25 resistance becomes 15.
            // Magic damage goes to Progress.MitigateMagic instead.
            amount = magical ? Progress.MitigateMagic(amount) : amount *
                                                                (1f - Progress.PhysicalResistance);
            if (amount <= 0) return 0f;
            // While the boss is revealed, health stops at 30% and the fall begins.
            if (Opening != null && Opening.Stage == OpeningStage.BossRevealed &&
                !Opening.HasChosenWeapon && Opening.HasEnteredBossArea)
            {
                // Health ends at whichever is larger: the floor, or health minus the hit, with
                // health already below the floor left as it is. Example: max 100, floor 30, health
                // 50, hit 40 gives 30, records 20 and begins the fall. With health already at 25,
                // nothing is taken, but the fall still begins.
                float before = Health;
                float floor = Progress.MaxHealth * .3f;
                Health = Mathf.Max(Mathf.Min(before, floor), before - amount);
                float guarded = Mathf.Max(0, before - Health);
                TotalDamageTaken += guarded;
                if (Health <= floor + .0001f) Opening.BeginFall();
                return guarded;
            }
            // Damage is capped at current health, so the total taken never counts overkill.
            float actual = Mathf.Min(Health, Mathf.Max(0, amount));

            Health = Mathf.Max(0, Health - actual);
            TotalDamageTaken += actual;
            // Death starts the three-second respawn timer, ends frenzy without applying its
            // penalty, and clears ability effects.
            if (Health <= 0)
            {
                deathRemaining = 3;
                frenzyRemaining = 0;
                Abilities.ClearEffects();
                Notify(Expeditions != null && Expeditions.InRaid
                    ? "Вы повержены. Рейд завершён — возвращение в поселение…"
                    : "Скелет повержен. Возвращение к кругу пробуждения…");
            }
            return actual;
        }

        void HealFromStrike(float damage)
        {
            // Heals a fraction of the damage dealt, capped at maximum health. For example, 50
            // damage with a .1 fraction heals 5.
            if (!Progress.HasLifeSteal || Dead || damage <= 0) return;
            Health = Mathf.Min(Progress.MaxHealth,
                Health + damage * Progress.LifeStealFraction);
        }

        /// <summary>
        /// Each notice stays four seconds before Update falls back to the status line, and a newer
        /// notice replaces an older one at once.
        /// </summary>
        public void Notify(string message) { Notice = message; noticeRemaining = 4; }

        public bool TryUseWardenShockwave()
        {
            // Whether the cast happens is decided entirely by Abilities.TryCast. Without Abilities
            // the result is false.
            return Abilities != null && Abilities.TryCast(RaidTalent.WardenShockwave);
        }

        public void EmitWardenShockwave()
        {
            // Restarts the .4-second ring animation that Update plays.
            waveRemaining = .4f; playerWave.gameObject.SetActive(true);
            foreach (var enemy in Enemies)
            {
                // Hits every living enemy within ShockwaveRadius with a clear line, the boss
                // included, each for AttackDamage times the multiplier, with life steal per hit.
                // Unlike Nearest, it does not check Available or activeInHierarchy.
                if (enemy.Alive && Vector3.Distance(Hero.position,
                        enemy.transform.position) <= RaidEnemy.ShockwaveRadius && Dungeon.LineClear(Hero.position, enemy.transform.position))
                    HealFromStrike(enemy.Hit(Progress.AttackDamage *
                                             Progress.ShockwaveMultiplier, false));
            }
            Notify("УДАР НАДЗИРАТЕЛЯ · Круговая ударная волна");
        }

        Vector3 FrenzyDirection(RaidEnemy target, float dt)
        {
            // A clear line means heading straight for the target. The caller zeroes the vertical
            // part and ClampMagnitude normalises the length.
            if (Dungeon.LineClear(Hero.position, target.transform.position))
                return target.transform.position - Hero.position;
            frenzyPathTimer -= dt;
            // The path is recomputed at most every .6 seconds, or when none exists, and walking
            // restarts at its first waypoint.
            if (frenzyPath == null || frenzyPathTimer <= 0)
            {
                frenzyPath = Dungeon.FindPath(Hero.position, target.transform.position);
                frenzyPathIndex = 0;
                frenzyPathTimer = .6f;
            }
            // Skips waypoints already within .4 of the hero, measured with the hero flattened to y
            // = 0. Once past the last waypoint, the hero stands still until the next recompute.
            while (frenzyPathIndex < frenzyPath.Count &&
                   Vector3.Distance(new Vector3(Hero.position.x, 0, Hero.position.z),
                       frenzyPath[frenzyPathIndex]) < .4f) frenzyPathIndex++;
            return frenzyPathIndex < frenzyPath.Count
                ? frenzyPath[frenzyPathIndex] - Hero.position : Vector3.zero;
        }

        public void TogglePause()
        {
            Paused = !Paused;
            // A time scale of 0 makes Time.deltaTime zero, so gameplay timers stop; LateUpdate
            // keeps using unscaled time.
            Time.timeScale = Paused ? 0 : 1;
        }

        public void RestoreVitals(float hp, float mp)
        {
            // Values are clamped between zero and the current maxima.
            Health = Mathf.Clamp(hp, 0, Progress.MaxHealth);
            Mana = Mathf.Clamp(mp, 0, Progress.MaxMana);
        }

        public void Restart()
        {
            Security?.ResetForNewStory();
            // Time.timeScale is static and survives a scene load, so it is reset before reloading
            // the active scene.
            Time.timeScale = 1;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// Resets the time scale so a pause does not carry over after this object is destroyed.
        /// </summary>
        void OnDestroy() => Time.timeScale = 1;
    }
}
