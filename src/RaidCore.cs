/*
 * Gameplay support code for the raid prototype. RaidSkills is a fixed table of talent rules, and
 * RaidAbilities uses it to gate casts and count per-skill timers, switching effects on and off
 * through the world's progress object. RaidSmokeChecks runs a scripted runtime test that drives
 * the live world and quits with an exit code. RaidTypewriter reveals a string over time.
 * RaidUpdates runs a boot coroutine that fetches and validates a manifest, then waits for flags
 * set by its OnGUI buttons. Fetch downloads the package to a ".part" file and promotes it to the
 * final name only after its size and SHA-256 hash match the manifest.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;

namespace Gluttony.Raid
{
    public sealed class RaidWorkOrder
    {
        /// <summary>
        /// The four amounts are held as RaidProtectedInt and read back through conversion to int.
        /// They are set only in the constructor, so an order never changes after creation.
        /// </summary>
        readonly RaidProtectedInt wood, stone, food, rate;
        public int Wood => wood; public int Stone => stone; public int Food => food; public int FoodRate => rate;
        public RaidWorkOrder(int w, int s, int f, int r) { wood = w; stone = s; food = f; rate = r; }
    }
    public static class RaidSkills
    {
        /// <summary>
        /// Count sizes the per-skill timer arrays in RaidAbilities, which are indexed by
        /// (int)RaidTalent, so every talent cast to int must stay below 11.
        /// </summary>
        public const int Count = 11, ActiveLimit = 4;
        /// <summary>
        /// IsActive does not read this array; it decides castability by excluding specific talents.
        /// </summary>
        public static readonly RaidTalent[] Active = { RaidTalent.WardenShockwave, RaidTalent.StoneSkin, RaidTalent.Haste, RaidTalent.Precision, RaidTalent.MagicWard, RaidTalent.BloodFury, RaidTalent.GiantForce };
        public static bool IsAttackModifier(RaidTalent skill) { return skill == RaidTalent.AttackPoison; }
        /// <summary>
        /// Everything except AttackPoison, Regrowth, LifeSteal and ManaSpring is treated as
        /// castable.
        /// </summary>
        public static bool IsActive(RaidTalent skill) { return !IsAttackModifier(skill) && skill != RaidTalent.Regrowth && skill != RaidTalent.LifeSteal && skill != RaidTalent.ManaSpring; }
        /// <summary>
        /// Only AttackPoison and WardenShockwave have fixed names. Every other talent indexes
        /// RaidLocation.All by its integer value, so the enum order must line up with that array.
        /// </summary>
        public static string Name(RaidTalent skill) { return skill == RaidTalent.AttackPoison ? "Ядовитый удар" : skill == RaidTalent.WardenShockwave ? "Удар надзирателя" : RaidLocation.All[(int)skill].SkillName; }
        /// <summary>
        /// Poison shows its raw power as a percentage and the shockwave shows the progress
        /// multiplier. Every other talent converts its power back to a rank through its location
        /// and formats that rank.
        /// </summary>
        public static string PowerText(RaidProgress progress, RaidTalent skill)
        { return skill == RaidTalent.AttackPoison ? (progress.SkillPower(skill) * 100f).ToString("0") + "% отравить" : skill == RaidTalent.WardenShockwave ? (progress.ShockwaveMultiplier * 100f).ToString("0") + "% урона" : RaidLocation.All[(int)skill].PowerText(RaidLocation.All[(int)skill].RankForPower(progress.SkillPower(skill))); }
        /// <summary>
        /// The rank is raised to at least 1, and power starts at 0.33 with 0.05 added per further
        /// rank, capped at 1. Rank 5 gives 0.53; rank 14 gives 0.98; rank 15 would give 1.03 and is
        /// clamped to 1.
        /// </summary>
        public static float PoisonPower(int rank) { return Mathf.Min(1f, .33f + .05f * (Mathf.Max(1, rank) - 1)); }
        /// <summary>
        /// Durations are in seconds. WardenShockwave gets 0 because its effect is applied once at
        /// cast time rather than kept running.
        /// </summary>
        public static float Duration(RaidTalent skill) { return skill == RaidTalent.Precision ? 10 : skill == RaidTalent.Haste || skill == RaidTalent.BloodFury ? 12 : skill == RaidTalent.WardenShockwave ? 0 : 15; }
        public static float Cooldown(RaidTalent skill) { return skill == RaidTalent.WardenShockwave ? 8 : skill == RaidTalent.GiantForce ? 35 : 30; }
        public static float ManaCost(RaidTalent skill) { return skill == RaidTalent.WardenShockwave ? 0 : skill == RaidTalent.GiantForce ? 20 : 15; }
    }
    /// <summary>
    /// Per-skill effect and cooldown timers for the hero. Initialize must be called with the world
    /// before any cast or clear.
    /// </summary>
    public sealed class RaidAbilities : MonoBehaviour
    {
        /// <summary>
        /// Both arrays are indexed by (int)RaidTalent. They hold the seconds left on the running
        /// effect and on the cooldown.
        /// </summary>
        readonly float[] durations = new float[RaidSkills.Count], cooldowns = new float[RaidSkills.Count];
        RaidPrototype world;
        public void Initialize(RaidPrototype raid) { world = raid; }
        public float Remaining(RaidTalent skill) { return durations[(int)skill]; }
        public float Cooldown(RaidTalent skill) { return cooldowns[(int)skill]; }
        public bool TryCast(RaidTalent skill)
        {
            // Every gate is checked before mana is touched, so a refused cast costs nothing. The
            // order of the gates does not change the outcome.
            if (!RaidSkills.IsActive(skill) || !world.Progress.HasTalent(skill) || !world.Progress.IsActiveSelected(skill) || world.Paused || world.Dead || world.Frenzy || world.ControlsLocked || (world.Opening != null && world.Opening.AtHome) || Cooldown(skill) > 0f) return false;
            // Mana is spent only after all gates pass. If SpendMana refuses, no timer is started.
            if (!world.SpendMana(RaidSkills.ManaCost(skill))) return false;
            // The shockwave's duration is set to 0, so Tick skips it and never calls
            // SetSkillEffect for it. Only its cooldown runs.
            cooldowns[(int)skill] = RaidSkills.Cooldown(skill); durations[(int)skill] = RaidSkills.Duration(skill);
            if (skill == RaidTalent.WardenShockwave) world.EmitWardenShockwave(); else world.Progress.SetSkillEffect(skill, true);
            return true;
        }
        /// <summary>
        /// Resets every one of the Count slots, learned or not, and switches each effect off
        /// explicitly.
        /// </summary>
        public void ClearEffects() { for (var skill = 0; skill < RaidSkills.Count; skill++) { durations[skill] = 0; cooldowns[skill] = 0; world.Progress.SetSkillEffect((RaidTalent)skill, false); } }
        /// <summary>
        /// Timers freeze while the world is paused, dead or locked. Frenzy is not in this guard, so
        /// cooldowns keep running during it.
        /// </summary>
        void Update()
        { if (world == null || world.Paused || world.Dead || world.ControlsLocked) return; Tick(Time.deltaTime); }
        public void Tick(float seconds)
        {
            // A negative delta is clamped to zero so timers can never grow.
            seconds = Mathf.Max(0f, seconds);
            for (var index = 0; index < RaidSkills.Count; index++)
            {
                // Cooldowns count down even when no effect is running.
                cooldowns[index] = Mathf.Max(0f, cooldowns[index] - seconds);
                if (durations[index] <= 0f) continue;
                durations[index] = Mathf.Max(0f, durations[index] - seconds);
                // The effect is switched off on the tick that reaches zero. For example, 0.3 s
                // left and a 0.5 s tick gives 0, and the effect ends.
                if (durations[index] == 0f) world.Progress.SetSkillEffect((RaidTalent)index, false);
            }
        }
    }
    /// <summary>
    /// Scripted end-to-end check of the raid scene. Each step logs a pass or fail marker, and the
    /// component quits the application when done.
    /// </summary>
    public sealed class RaidSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Installs only in a debug build launched with "-raid-smoke-test". runInBackground keeps
        /// the timed waits progressing when the window loses focus.
        /// </summary>
        bool failed; [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Install()
        { if (!Debug.isDebugBuild || Array.IndexOf(Environment.GetCommandLineArgs(), "-raid-smoke-test") < 0) return; Application.runInBackground = true; new GameObject("Raid runtime checks").AddComponent<RaidSmokeChecks>(); }
        void OnEnable() { Application.logMessageReceived += OnLog; } void OnDisable() { Application.logMessageReceived -= OnLog; }
        /// <summary>
        /// Any error, exception or assert log ends the run at once with exit code 2. Because Check
        /// logs failures as errors, the first failed check also triggers this.
        /// </summary>
        void OnLog(string message, string trace, LogType type) { if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) { failed = true; Application.Quit(2); } }
        void Check(bool condition, string label) { if (!condition) { failed = true; Debug.LogError("RAID_RUNTIME_FAIL " + label); } else Debug.Log("RAID_RUNTIME_PASS " + label); }
        /// <summary>
        /// The steps depend on each other's world state, such as disabled enemies, positions and
        /// satiety, so reordering them changes what is being tested.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            yield return new WaitForSeconds(.25f);
            Check(SplashScreen.isFinished, "Unity startup splash is disabled");
            yield return new WaitForSeconds(2f);
            var world = FindAnyObjectByType<RaidPrototype>(); Check(world != null && world.Hero != null && world.View != null, "world initialized");
            // Stops early because every later step dereferences the world, hero and dungeon.
            if (failed) yield break;
            Check(world.AliveCount == 34 && world.Boss != null && world.Boss.IsBoss, "33 regular enemies and one boss");
            Check(world.Dungeon != null && world.Dungeon.Rooms.Count == 12, "12 connected dungeon rooms");
            Check(world.Dungeon.FindPath(world.Hero.position, world.Dungeon.BossRoomCenter).Count > 0, "boss room reachable from entrance");
            Check(world.Enemies.TrueForAll(candidate => candidate.IsBoss || !world.Dungeon.IsBossRoom(candidate.transform.position)), "boss room contains no regular spawn pack");
            // The HUD and all enemies are disabled so the idle checks that follow measure the hero
            // alone.
            var hud = world.GetComponent<RaidHud>(); hud.enabled = false; foreach (var selectedEnemy in world.Enemies) selectedEnemy.enabled = false;
            var initialSatiety = world.Progress.Satiety; yield return new WaitForSeconds(4f);
            Check(world.Progress.Satiety == initialSatiety, "farm territory preserves satiety while idle");
            Check(world.Hero.position.y > -.2f && world.Hero.position.y < .3f, "player remains above the floor while idle");
            // Enemy 19 is moved to room 5. After 3 s its remaining path home must be shorter than
            // before, which shows it moved along a route.
            var navigator = world.Enemies[19]; var navigationHome = navigator.transform.position; navigator.transform.position = world.Dungeon.ToWorld(world.Dungeon.Rooms[5]);
            var pathBefore = world.Dungeon.FindPath(navigator.transform.position, navigationHome).Count; navigator.enabled = true; yield return new WaitForSeconds(3f);
            Check(world.Dungeon.CanOccupy(navigator.transform.position, .4f), "enemy navigation stays inside passages"); Check(world.Dungeon.FindPath(navigator.transform.position, navigationHome).Count < pathBefore, "enemy follows a dungeon route"); navigator.ReturnHome(); navigator.enabled = false;
            // Moving forward for 0.4 s must cover more than 1.5 units.
            var start = world.Hero.position; world.MoveInput = Vector2.up; yield return new WaitForSeconds(.4f); world.MoveInput = Vector2.zero; Check(Vector3.Distance(start, world.Hero.position) > 1.5f, "actual movement");
            Check(world.Hero.position.y > -.2f && world.Hero.position.y < .3f, "player remains above the floor while moving");
            Check(world.Progress.Satiety == initialSatiety, "farm territory preserves satiety while moving");
            // Two seconds of walking west must leave the hero in a valid position and less than 9
            // units west of the start.
            world.MoveInput = Vector2.left; yield return new WaitForSeconds(2f); world.MoveInput = Vector2.zero; Check(world.Dungeon.CanOccupy(world.Hero.position, .2f), "dungeon walls block the player"); Check(world.Hero.position.x > world.Dungeon.Start.x - 9f, "player cannot walk through the west wall");
            // 10000 damage is meant to be lethal. After 3.25 s the hero must be alive again at
            // full maximum health.
            world.Damage(10000f); Check(world.Dead, "player death"); yield return new WaitForSeconds(3.25f); Check(!world.Dead && world.Health == world.Progress.MaxHealth, "respawn");
            foreach (var selectedEnemy in world.Enemies) selectedEnemy.enabled = true;
            world.Progress.Satiety = 95f;
            // Enemy 4 is placed 2 units ahead with attack held and every other enemy disabled. The
            // loop then waits up to 10 s for the kill.
            var enemy = world.Enemies[4]; enemy.transform.position = world.Hero.position + Vector3.forward * 2f; world.AttackHeld = true;
            foreach (var other in world.Enemies) if (other != enemy) other.enabled = false;
            var meleeDeadline = Time.time + 10f; while (enemy.Alive && Time.time < meleeDeadline) yield return null; world.AttackHeld = false;
            Check(world.Progress.Kills >= 1 && world.Progress.AbsorbedStrength > 0f, "actual melee kill and absorption");
            Check(world.Progress.Satiety > 100f, "kills retain satiety above the display scale");
            Check(world.Progress.MaxSatiety == world.Progress.Satiety, "maximum grows with raid satiety");
            var overfilledSatiety = world.Progress.Satiety;
            // Hitting an already dead enemy must not add another kill.
            var kills = world.Progress.Kills; enemy.Hit(9999f); Check(world.Progress.Kills == kills, "no duplicate kill reward");
            Check(world.Progress.Experience > 0, "experience reward");
            // The two waits bracket the respawn time: the enemy must still be dead at 8 s and
            // alive again by 31 s.
            yield return new WaitForSeconds(8f); Check(!enemy.Alive && enemy.RespawnRemaining > 0f, "ordinary mob does not respawn after eight seconds"); yield return new WaitForSeconds(23f); Check(enemy.Alive, "enemy respawn after twenty seconds");
            Check(world.Progress.Satiety == overfilledSatiety, "farm territory preserves overfilled satiety");
            foreach (var other in world.Enemies) other.enabled = true;
            // Zero satiety must start frenzy within 0.1 s, and frenzy must end within a further
            // 8.2 s.
            world.Progress.Satiety = 0f; yield return new WaitForSeconds(.1f); Check(world.Frenzy, "empty satiety triggers frenzy");
            yield return new WaitForSeconds(8.2f); Check(!world.Frenzy, "frenzy finishes");
            foreach (var other in world.Enemies) other.enabled = false;
            // Kills the hero and waits out the respawn so the boss test starts at full health.
            world.Damage(10000f); yield return new WaitForSeconds(3.25f);
            Teleport(world, world.Dungeon.BossRoomCenter + new Vector3(0f, .1f, -4f)); world.Boss.enabled = true;
            world.Boss.Hit(100f); var woundedBossHealth = world.Boss.HealthFraction;
            // Polls in 0.1 s steps for up to about 9 s until the boss starts its telegraph.
            for (var timeout = 0f; !world.Boss.ChargingShockwave && timeout < 9f; timeout += .1f) yield return new WaitForSeconds(.1f);
            Check(world.Boss.ChargingShockwave, "boss telegraphs unique shockwave");
            Check(world.Boss.HealthFraction > woundedBossHealth, "boss regenerates from a successful strike");
            var beforeShockwaveDamage = world.TotalDamageTaken;
            var beforeShockwaveBossHealth = world.Boss.HealthFraction;
            var previousWaves = world.Boss.ShockwaveCount;
            // Walking down for 0.8 s should leave the telegraph ring, so the wave must land with
            // no damage and no boss regeneration.
            world.MoveInput = Vector2.down; yield return new WaitForSeconds(.80f); world.MoveInput = Vector2.zero; yield return new WaitForSeconds(.6f);
            Check(world.Boss.ShockwaveCount > previousWaves, "boss executes unique attack");
            Check(world.TotalDamageTaken == beforeShockwaveDamage, "moving outside telegraph avoids boss shockwave");
            Check(world.Boss.HealthFraction == beforeShockwaveBossHealth, "missed boss attack does not regenerate health");
            world.Boss.enabled = false; Teleport(world, world.Dungeon.BossRoomCenter + new Vector3(0f, .1f, -3f)); hud.enabled = true; world.Notify("НАДЗИРАТЕЛЬ КАТАКОМБ · Красное кольцо предупреждает об ударной волне.");
            // Screenshots go to an Artifacts folder three levels above the data path. The folder
            // is created if it does not exist.
            yield return new WaitForSeconds(1f); var screenshotDirectory = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..", "Artifacts")); Directory.CreateDirectory(screenshotDirectory);
            // Captures are skipped in batch mode.
            if (!Application.isBatchMode) { ScreenCapture.CaptureScreenshot(Path.Combine(screenshotDirectory, "boss-fight.png")); yield return new WaitForSeconds(.5f); }
            hud.enabled = false; var woundedBoss = world.Boss.HealthFraction; world.Boss.Hit(25f); Check(world.Boss.HealthFraction < woundedBoss, "boss takes damage");
            // A lethal hit must add exactly one kill. The next checks confirm that only appraisal
            // is granted and that a second lethal hit adds nothing.
            var killsBeforeBoss = world.Progress.Kills; world.Boss.Hit(99999f); Check(!world.Boss.Alive && world.Progress.Kills == killsBeforeBoss + 1, "boss death awards once");
            Check(world.Progress.HasAppraisal && !world.Progress.HasWardenShockwave && !world.Progress.HasLifeSteal, "first boss grants only appraisal");
            world.Boss.Hit(99999f); Check(world.Progress.Kills == killsBeforeBoss + 1, "dead boss cannot award again"); world.Boss.enabled = true;
            // 31 s is longer than the regular respawn wait, and ReturnHome must not revive the
            // boss either.
            yield return new WaitForSeconds(31f); Check(!world.Boss.Alive, "boss has no respawn after regular respawn interval"); world.Boss.ReturnHome(); Check(!world.Boss.Alive, "player reset cannot resurrect a dead boss");
            world.Progress.LearnWardenShockwave(1.75f); world.Progress.LearnLifeSteal(.01f);
            // If enemy 0 is dead, it is enabled for 31 s so it can respawn before serving as the
            // skill target.
            var skillTarget = world.Enemies[0]; if (!skillTarget.Alive) { skillTarget.enabled = true; yield return new WaitForSeconds(31f); skillTarget.enabled = false; }
            skillTarget.transform.position = world.Hero.position + Vector3.forward * 2f;
            // Deals min(30, half of current health) of damage so that life steal has missing
            // health to restore.
            Check(world.Damage(Mathf.Min(30f, world.Health * .5f)) > 0f, "life steal check starts with missing health");
            var skillTargetHealth = skillTarget.HealthFraction; var beforeSkillHealth = world.Health; var beforeSkillMax = world.Progress.MaxHealth;
            Check(world.TryUseWardenShockwave(), "learned boss skill can be cast");
            Check(skillTarget.HealthFraction < skillTargetHealth, "learned skill damages enemies");
            // The health gained must exceed any growth in maximum health, which separates life
            // steal from strength gained by absorption. An immediate second cast must then fail on
            // cooldown.
            Check(world.Health - beforeSkillHealth > world.Progress.MaxHealth - beforeSkillMax, "player regenerates from dealt damage beyond health derived from strength"); Check(!world.TryUseWardenShockwave(), "learned skill respects cooldown");
            hud.enabled = true;
            world.Progress.Satiety = 72f;
            world.Notify("Проверка рейда: движение, бой, поглощение, возрождение и бешенство пройдены.");
            yield return new WaitForSeconds(.5f);
            var folder = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..", "Artifacts")); Directory.CreateDirectory(folder);
            if (!Application.isBatchMode)
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "raid-prototype.png")); yield return new WaitForSeconds(1f);
                hud.ShowDungeonMap(true); yield return new WaitForSeconds(.2f); ScreenCapture.CaptureScreenshot(Path.Combine(folder, "dungeon-map.png")); yield return new WaitForSeconds(1f); hud.ShowDungeonMap(false);
                foreach (var selectedEnemy in world.Enemies) selectedEnemy.enabled = false;
                // The CharacterController is disabled around the position change because an
                // enabled controller can override a direct transform write.
                var controller = world.Hero.GetComponent<CharacterController>(); controller.enabled = false; world.Hero.position = world.Dungeon.BossRoomCenter + new Vector3(0f, .1f, -3f); controller.enabled = true; world.Notify("НАДЗИРАТЕЛЬ ПОВЕРЖЕН · Полученный навык — F или кнопка «Волна».");
                yield return new WaitForSeconds(1f); Check(world.Dungeon.IsBossRoom(world.Hero.position), "player can enter the boss arena"); ScreenCapture.CaptureScreenshot(Path.Combine(folder, "boss-room.png"));
            }
            // The exit code is 0 only if no check set the failed flag.
            yield return new WaitForSeconds(1f); Debug.Log("RAID_RUNTIME_ALL_PASS screenshot=" + Path.Combine(folder, "raid-prototype.png")); Application.Quit(failed ? 2 : 0);
        }
        static void Teleport(RaidPrototype world, Vector3 position) { var comp = world.Hero.GetComponent<CharacterController>(); comp.enabled = false; world.Hero.position = position; comp.enabled = true; }
    }
    /// <summary>Plain-text revealer with optional instant completion.</summary>
    public sealed class RaidTypewriter
    {
        /// <summary>
        /// Characters are revealed at 32 per second, measured from the time Begin was called.
        /// </summary>
        public const float CharactersPerSecond = 32f; string text = ""; float started; bool revealed;
        public void Begin(string value) { text = value ?? ""; started = Time.time; revealed = false; }
        /// <summary>
        /// For example, a 64-character text is not complete after 1.5 s (48 characters) but is
        /// complete at 2 s. Reveal forces completion at once.
        /// </summary>
        public bool Complete => revealed || (Time.time - started) * CharactersPerSecond >= text.Length;
        /// <summary>
        /// Shows a prefix of floor(elapsed × 32) characters, clamped to the text length, so 0.5 s
        /// shows 16 characters.
        /// </summary>
        public string VisibleText => Complete ? text : text.Substring(0, Mathf.Clamp(Mathf.FloorToInt((Time.time - started) * CharactersPerSecond), 0, text.Length));
        public void Reveal() { revealed = true; }
        /// <summary>
        /// Restarts the reveal only when the text changes, so calling this every frame with the
        /// same string lets the animation continue.
        /// </summary>
        public string Show(string value) { if (text != value) Begin(value); return VisibleText; }
    }

    /// <summary>
    /// JsonUtility fills these public fields from the manifest's JSON keys of the same names.
    /// Missing keys keep their defaults, which Valid then rejects.
    /// </summary>
    [Serializable] public sealed class RaidUpdateManifest
    {
        public int schema, build; public string version, url, sha256; public long size;
    }

    /// <summary>Boot-time package check.</summary>
    public sealed class RaidUpdates : MonoBehaviour
    {
        public const string Origin = "https://downloads.example";
        /// <summary>
        /// Build is this client's build number. A manifest offering a higher number counts as an
        /// update.
        /// </summary>
        public const int Build = 2;
        /// <summary>
        /// 512 MiB is the largest package size a manifest may declare.
        /// </summary>
        public const long MaximumPackage = 512L * 1024L * 1024L;
        public bool Visible { get; private set; }
        public bool Finished { get; private set; }
        public string State { get; private set; }
        public RaidUpdateManifest Offer { get; private set; }
        /// <summary>
        /// OnGUI sets proceed, retry and download, and the coroutines consume them. busy hides the
        /// buttons, and ready marks a verified package.
        /// </summary>
        bool busy, proceed, retry, download, ready; string packagePath; float progress; int effectiveBuild = Build;
        public static string Platform => Application.platform == RuntimePlatform.Android ? "android" : "windows";
        public static bool Valid(RaidUpdateManifest m)
        {
            // Requires schema 1, a positive build, a size between 1 byte and the cap, a version of
            // 1 to 40 characters, and a 64-character hash made only of hex digits.
            if (m == null || m.schema != 1 || m.build < 1 || m.size < 1 || m.size > MaximumPackage || string.IsNullOrEmpty(m.version) || m.version.Length > 40 || m.sha256?.Length != 64) return false;
            foreach (var digit in m.sha256) if (!Uri.IsHexDigit(digit)) return false;
            // The URL must be absolute https on the fixed host with the default port and no user
            // info, under /releases/.
            return Uri.TryCreate(m.url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "downloads.example" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && uri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal); }
        public IEnumerator CheckAtBoot()
        {
            // When RaidMobileChecks.Update is true, the effective build is 0, so any valid offer
            // (build 1 or higher) is treated as newer.
            Visible = true; Finished = false; effectiveBuild = RaidMobileChecks.Update ? 0 : Build;
            do
            {
            retry = false; busy = true; State = "Проверка обновлений…";
            using (var request = UnityWebRequest.Get(Origin + "/updates/" + Platform + ".json"))
            {
                // Uses an 8 s timeout and allows no redirects. Offer is cleared on every attempt,
                // so a retry never reuses an old manifest.
                request.timeout = 8; request.redirectLimit = 0; yield return request.SendWebRequest(); Offer = null;
                // A response of 16384 bytes or more is ignored. Parse errors are swallowed and
                // leave Offer null.
                if (request.result == UnityWebRequest.Result.Success && request.downloadHandler.data.Length < 16384)
                    try { var manifest = JsonUtility.FromJson<RaidUpdateManifest>(request.downloadHandler.text); if (Valid(manifest)) Offer = manifest; } catch (Exception) { }
                if (Offer == null) { State = "Не удалось проверить обновления. Можно продолжить игру и попробовать позже."; Debug.LogWarning("UPDATE_CHECK_UNAVAILABLE"); }
                else if (Offer.build <= effectiveBuild) { State = "Установлена актуальная версия " + Application.version; Debug.Log("UPDATE_CURRENT build=" + Build); proceed = true; }
                else { State = "Доступна версия " + Offer.version + " · " + (Offer.size / 1048576f).ToString("0.0") + " МБ"; Debug.Log("UPDATE_AVAILABLE build=" + Offer.build); }
            }
            // Waits frame by frame for a button press. A download request runs Fetch to completion
            // before the wait resumes.
            busy = false; while (!proceed && !retry) { if (download) { download = false; yield return Fetch(); } yield return null; }
            } while (retry);
            Visible = false; Finished = true;
        }
        IEnumerator Fetch()
        {
            busy = true; ready = false; progress = 0; State = "Загрузка обновления…";
            var directory = Path.Combine(Application.temporaryCachePath, "updates"); Directory.CreateDirectory(directory);
            // The package is written to the temporary cache, as an .apk on Android and a .zip
            // otherwise.
            packagePath = Path.Combine(directory, Platform == "android" ? "AlneTix.apk" : "AlneTix.zip");
            // Any leftover partial file is deleted so a new download never appends to old data.
            var temporary = packagePath + ".part"; if (File.Exists(temporary)) File.Delete(temporary);
            bool ok;
            using (var request = UnityWebRequest.Get(Offer.url))
            {
                request.timeout = 180; request.redirectLimit = 0;
                request.downloadHandler = new DownloadHandlerFile(temporary) { removeFileOnAbort = true }; var running = request.SendWebRequest();
                // Progress is the fraction of the declared size received. The request is aborted
                // if the server sends more bytes than declared.
                while (!running.isDone) { progress = request.downloadedBytes / (float)Offer.size; if (request.downloadedBytes > (ulong)Offer.size) request.Abort(); yield return null; }
                ok = request.result == UnityWebRequest.Result.Success;
            }
            // The file must match the declared size exactly before it is hashed. Any other result
            // is a rejection.
            if (ok && File.Exists(temporary) && new FileInfo(temporary).Length == Offer.size)
            {
                State = "Проверка загруженного файла…"; yield return null;
                // BitConverter produces uppercase hex separated by hyphens. Removing the hyphens
                // and comparing without case matches the manifest hash in either case.
                using (var sha = SHA256.Create()) using (var source = File.OpenRead(temporary)) ok = string.Equals(BitConverter.ToString(sha.ComputeHash(source)).Replace("-", ""), Offer.sha256, StringComparison.OrdinalIgnoreCase);
            }
            else ok = false;
            // Any existing package is replaced, and only a verified file reaches the final name.
            if (ok) { if (File.Exists(packagePath)) File.Delete(packagePath); File.Move(temporary, packagePath); ready = true; State = "Обновление загружено и проверено. Прогресс игры сохранится."; Debug.Log("UPDATE_PACKAGE_VERIFIED build=" + Offer.build); }
            else { if (File.Exists(temporary)) File.Delete(temporary); State = "Не удалось загрузить или проверить файл. Попробуйте ещё раз."; Debug.LogWarning("UPDATE_PACKAGE_REJECTED"); }
            busy = false;
        }
        /// <summary>
        /// Hands the verified package path to RaidWindowsUpdate. Any exception is caught and shown
        /// on screen, leaving the user able to press the button again.
        /// </summary>
        void Install()
        {
            try { RaidWindowsUpdate.Install(packagePath); Debug.Log("UPDATE_INSTALL_REQUESTED"); }
            catch (Exception exception) { State = "Не удалось открыть установку. Попробуйте ещё раз."; Debug.LogWarning("UPDATE_INSTALL_ERROR " + exception.GetType().Name); }
        }
        void OnGUI()
        {
            if (!Visible) return; var oldMatrix = GUI.matrix; var oldDepth = GUI.depth; var oldColor = GUI.color;
            // Draws on a 1440×810 virtual canvas scaled to the screen, with depth -2000 so it sits
            // on top, over a full-screen dark backdrop.
            GUI.depth = -2000; GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f)); GUI.color = new Color(.025f, .035f, .04f); GUI.DrawTexture(new Rect(0, 0, 1440, 810), Texture2D.whiteTexture); GUI.color = Color.white;
            var title = new GUIStyle(GUI.skin.label) { fontSize = 38, alignment = TextAnchor.MiddleCenter }; var body = new GUIStyle(title) { fontSize = 24, wordWrap = true }; var button = new GUIStyle(GUI.skin.button) { fontSize = 24 };
            GUI.Label(new Rect(220, 180, 1000, 75), "ALNETIX", title); GUI.Label(new Rect(220, 290, 1000, 120), State, body);
            if (busy && progress > 0) GUI.Label(new Rect(520, 420, 400, 50), Mathf.Clamp01(progress).ToString("P0"), body);
            if (!busy)
            {
                // When a newer offer exists, the button downloads it or, once verified, installs
                // it. Otherwise it retries the check.
                if (Offer != null && Offer.build > effectiveBuild) { if (GUI.Button(new Rect(340, 490, 360, 70), ready ? "Установить обновление" : "Скачать обновление", button)) { if (ready) Install(); else download = true; } }
                else if (GUI.Button(new Rect(340, 490, 360, 70), "Повторить проверку", button)) retry = true;
                if (GUI.Button(new Rect(740, 490, 360, 70), "Продолжить игру", button)) proceed = true;
            }
            // Restores the saved GUI matrix, depth and color so later OnGUI drawing is unaffected.
            GUI.Label(new Rect(440, 700, 560, 45), "Версия " + Application.version, body); GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.color = oldColor;
        }
    }
}
