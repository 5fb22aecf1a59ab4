/*
 * Drives one raid enemy (an ordinary human, a skeleton or a boss) from body construction through
 * per-frame behaviour, damage and respawn. Initialize must run first: it sets the world reference
 * that nearly every member reads, plus the boss and veteran flags that Configure then uses to
 * replace the default health with balance-driven values. Each frame Update ticks poison, counts
 * down respawn or regenerates, and then either finishes a wind-up or chases or returns home with
 * pathfinding. When a wind-up ends it calls ResolveStrike, which damages the hero. Hit is the
 * incoming-damage path, and on death it hands the enemy to world.Absorb.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid {
public sealed class RaidEnemy : MonoBehaviour
    {
        public RaidLocation Location { get; private set; }
        public RaidBalance Balance { get; private set; }
        /// <summary>
        /// Poison state is a remaining duration, a damage rate and a phase counting down to the
        /// next tick. A positive statOverride replaces the balance stat multiplier.
        /// </summary>
        private float mana = 100, poisonRemaining, poisonDamage, poisonTick, statOverride;
        private RaidPrototype world; private Vector3 home; private Transform body, leftLeg, rightLeg; private GameObject marker; private bool veteran, shockwavePending;
        private float respawn, cooldown, windup, flash, gait, routeTimer, aggroRemaining; private Material flesh, hitMaterial, groundMaterial; private Renderer torso;
        private List<Vector3> route; private int waypoint; private LineRenderer warning;
        public int AttackRank { get; set; } = 1;
        public bool Alive => health > 0;
        public bool IsBoss { get; private set; }
        public float HealthFraction => health / maxHealth;
        public int Level => Balance?.DungeonLevel ?? 1;
        public const string BossName = "Надзиратель катакомб";
        public const float ShockwaveRadius = 4.8f;
        public const float RespawnDelaySeconds = 30f;
        /// <summary>
        /// Only a boss whose location Id is 1 carries poison on its attacks, scaled by AttackRank.
        /// Every other enemy reports zero.
        /// </summary>
        public float AttackPoisonPower => IsBoss && Location?.Id == 1 ? RaidSkills.PoisonPower(AttackRank) : 0;
        public bool Poisoned => poisonRemaining > 0 && Alive;
        /// <summary>
        /// A new poison starts its first hit one second out at its own rate. Reapplying resets the
        /// duration to 4 seconds but keeps the current tick phase and the stronger of the two damage rates.
        /// </summary>
        public bool ApplyPoison(float damagePerSecond) { if (!Alive || !Available || damagePerSecond <= 0) return false; if (!Poisoned) { poisonTick = 1; poisonDamage = 0; } poisonRemaining = 4; poisonDamage = Mathf.Max(poisonDamage, damagePerSecond); return true; }
        /// <summary>
        /// The elapsed time is clamped to the poison left, so ticks never land after it expires.
        /// The loop lets one long frame fire several ticks. For example, with the phase at 1 and
        /// 2.5 seconds passing, the phase drops to -1.5, then rises to -0.5 and 0.5 with one hit
        /// each: two hits, 1.5 seconds left. The loop stops early if a tick kills.
        /// </summary>
        public void TickPoison(float seconds) { if (!Poisoned || world.Paused || world.Dead || world.ControlsLocked) return; float use = Mathf.Min(Mathf.Max(0, seconds), poisonRemaining); poisonRemaining -= use; poisonTick -= use; while (poisonTick <= .0001f && Alive) { poisonTick++; Hit(poisonDamage); } }
        /// <summary>
        /// Balance values win when present, and a veteran mob's experience is multiplied by 1.4 and
        /// rounded up (10 becomes 14). Without balance, the opening chapter gives a boss enough for
        /// level 5 and a mob 1. Otherwise fixed 140/28/18 apply.
        /// </summary>
        public int ExperienceReward => Balance != null ? (IsBoss ? Balance.BossExperience : Mathf.CeilToInt(Balance.Experience * (veteran ? 1.4f : 1))) : world.OpeningChapter ? (IsBoss ? world.Progress.ExperienceToLevel(5) : 1) : IsBoss ? 140 : veteran ? 28 : 18;
        private int RewardFactor => IsBoss ? 4 : veteran ? 2 : 1;
        public float StatMultiplier => statOverride > 0 ? statOverride : Balance != null ? Balance.StatMultiplier : 1;
        /// <summary>
        /// Location stats scale by the reward factor and stat multiplier and are rounded up. For
        /// example, strength 3 on a veteran (factor 2) at multiplier 1.25 gives 7.5, then 8.
        /// </summary>
        public int StrengthReward => Location != null ? Mathf.CeilToInt(Location.Strength * RewardFactor * StatMultiplier) : IsBoss ? 8 : veteran ? 2 : 1;
        public int DexterityReward => Location != null ? Mathf.CeilToInt(Location.Dexterity * RewardFactor * StatMultiplier) : 0;
        public int IntellectReward => Location != null ? Mathf.CeilToInt(Location.Intellect * RewardFactor * StatMultiplier) : 0;
        public int FoodReward => Location != null ? Location.Food * RewardFactor : IsBoss ? 60 : veteran ? 22 : 14;
        public float MaximumHealth => maxHealth;
        public float SkillPower => Location?.SkillPower(SkillRank) ?? 0;
        public float ShockwavePower => RaidLocation.WavePower(WaveRank);
        public float LifeStealPower => Location == null ? .01f : Location.Talent == RaidTalent.LifeSteal ? SkillPower : 0;
        public string DisplayName { get; private set; } = BossName;
        public int SkillRank { get; private set; } = 1;
        public int WaveRank { get; private set; } = 1;
        /// <summary>
        /// Both location and balance are dereferenced, so neither may be null. The health set by
        /// Initialize is overwritten, and GiantForce bosses gain twice SkillPower times the
        /// multiplier on top. Ranks below 1 are raised to 1 for the stored properties.
        /// </summary>
        public void Configure(RaidLocation location, RaidBalance balance, int rank = 1, int waveRank = 1, float statsOverride = 0)
        {
            statOverride = statsOverride;
            Location = location;
            Balance = balance;
            SkillRank = Mathf.Max(1, rank);
            WaveRank = Mathf.Max(1, waveRank);
            // The title suffix uses the larger of the raw, unclamped ranks: 2 gives one suffix, 3
            // or more the other, and 1 or less none.
            int v = Mathf.Max(rank, waveRank);
            DisplayName = IsBoss ? location.BossName + (v == 2 ? " · Матёрый" : v >= 3 ? " · Древний" : "") : location.Name + " — противник";
            maxHealth = IsBoss ? balance.BossHealth : balance.MobHealth * (veteran ? 1.4f : 1);
            health = maxHealth;
            if (IsBoss && location.Talent == RaidTalent.GiantForce) { maxHealth += SkillPower * 2 * StatMultiplier; health = maxHealth; }
            mana = 100 * StatMultiplier;
        }
        public bool IsSkeleton { get; private set; }
        public int ShockwaveCount { get; private set; }
        public bool ChargingShockwave => IsBoss && windup > 0 && shockwavePending;
        public bool WindingUp => windup > 0;
        public bool Veteran => veteran;
        public float RespawnRemaining => respawn;
        /// <summary>
        /// Health and maximum health live in RaidProtectedFloat holders. The private properties
        /// below route every read and write through them.
        /// </summary>
        private readonly RaidProtectedFloat protectedHealth = new RaidProtectedFloat(0);
        private readonly RaidProtectedFloat protectedMaxHealth = new RaidProtectedFloat(0);
        private float health { get => protectedHealth.Value; set => protectedHealth.Value = value; }
        private float maxHealth { get => protectedMaxHealth.Value; set => protectedMaxHealth.Value = value; }
        /// <summary>
        /// Default health depends on kind: 650 for a boss, 35 or 48 for a skeleton, 65 or 105 for a
        /// human (the second figure is the veteran value). All meshes hang under a child body
        /// transform, so scaling, hiding and wobbling it leaves the root position and facing
        /// untouched.
        /// </summary>
        public void Initialize(RaidPrototype raid, Vector3 spawn, bool strong, Material coat, Material wood, Material stone, Material dark, Material skin, bool boss = false, bool skeleton = false)
        { world = raid; home = spawn; veteran = strong; IsBoss = boss; IsSkeleton = skeleton; maxHealth = boss ? 650 : skeleton ? strong ? 48 : 35 : strong ? 105 : 65; health = maxHealth; transform.position = home; body = new GameObject("Человек-разбойник").transform; body.SetParent(transform, false);
            flesh = new Material(skin) { color = new Color(.67f, .48f, .33f) }; hitMaterial = new Material(coat) { color = new Color(1, .64f, .34f) };
            if (!skeleton) {
                torso = world.Shape("Кафтан", PrimitiveType.Capsule, body, new Vector3(0, 1.16f, 0), new Vector3(.65f, .75f, .38f), strong ? dark : coat).GetComponent<Renderer>();
                world.Shape("Голова", PrimitiveType.Sphere, body, new Vector3(0, 1.8f, 0), new Vector3(.44f, .48f, .43f), flesh);
                world.Shape("Шапка", PrimitiveType.Cylinder, body, new Vector3(0, 2.03f, 0), new Vector3(.53f, .12f, .53f), strong ? stone : dark);
                world.Shape("Пояс", PrimitiveType.Capsule, body, new Vector3(0, .96f, .02f), new Vector3(.68f, .12f, .4f), wood);
                // Each leg is an empty pivot at hip height with the boot offset below it, so
                // rotating the pivot in Update swings the boot like a stride.
                for (int side = -1; side <= 1; side += 2) { world.Shape("Рука", PrimitiveType.Cube, body, new Vector3(side * .4f, 1.23f, .02f), new Vector3(.19f, .32f, .19f), coat); Transform leg = new GameObject("Нога").transform; leg.SetParent(body, false); leg.localPosition = new Vector3(side * .17f, .85f, 0); world.Shape("Сапог", PrimitiveType.Capsule, leg, new Vector3(0, -.4f, .04f), new Vector3(.23f, .8f, .29f), dark); if (side < 0) leftLeg = leg; else rightLeg = leg; }
            } else {
                world.Shape("Череп", PrimitiveType.Sphere, body, new Vector3(0, 1.8f, 0), new Vector3(.45f, .5f, .4f), skin);
                world.Shape("Челюсть", PrimitiveType.Capsule, body, new Vector3(0, 1.6f, .05f), new Vector3(.3f, .12f, .28f), skin);
                world.Shape("Позвоночник", PrimitiveType.Cylinder, body, new Vector3(0, 1.17f, 0), new Vector3(.12f, .35f, .12f), skin);
                for (int i = 0; i < 4; i++) world.Shape("Ребро", PrimitiveType.Capsule, body, new Vector3(0, 1.12f + i * .13f, 0), new Vector3(.55f, .06f, .25f), skin);
                for (int side = -1; side <= 1; side += 2) { world.Shape("Глазница", PrimitiveType.Sphere, body, new Vector3(side * .1f, 1.82f, .18f), new Vector3(.12f, .14f, .06f), dark); world.Shape("Кость руки", PrimitiveType.Cylinder, body, new Vector3(side * .37f, 1.15f, 0), new Vector3(.12f, .3f, .12f), skin); Transform leg = new GameObject("Кость ноги").transform; leg.SetParent(body, false); leg.localPosition = new Vector3(side * .17f, .85f, 0); world.Shape("Голень", PrimitiveType.Cylinder, leg, new Vector3(0, -.36f, 0), new Vector3(.13f, .35f, .13f), skin); world.Shape("Стопа", PrimitiveType.Capsule, leg, new Vector3(0, -.76f, .06f), new Vector3(.18f, .12f, .3f), skin); if (side < 0) leftLeg = leg; else rightLeg = leg; }
            }
            world.Shape("Дубина", PrimitiveType.Cylinder, body, new Vector3(.47f, 1.4f, .4f), new Vector3(.19f, .6f, .19f), wood).transform.localRotation = Quaternion.Euler(40, 0, 0);
            // The spawn marker is parented to this object's parent rather than to the enemy, so it
            // stays at home while the enemy moves. The initial cooldown of 1 delays the first
            // attack.
            groundMaterial = new Material(coat) { color = new Color(.43f, .19f, .13f) }; marker = world.Shape("Место появления", PrimitiveType.Cylinder, transform.parent, home + Vector3.up * .025f, new Vector3(1.8f, .02f, 1.8f), groundMaterial); cooldown = 1;
            if (IsBoss) {
                body.localScale = Vector3.one * 1.5f; torso.sharedMaterial = stone;
                world.Shape("Гребень шлема", PrimitiveType.Capsule, body, new Vector3(0, 2.23f, 0), new Vector3(.15f, .3f, .48f), coat);
                world.Shape("Щит надзирателя", PrimitiveType.Capsule, body, new Vector3(-.49f, 1.2f, .26f), new Vector3(.45f, .78f, .18f), stone);
                world.Shape("Наплечник", PrimitiveType.Capsule, body, new Vector3(.41f, 1.58f, 0), new Vector3(.4f, .23f, .48f), stone);
                // The boss's warning ring stays hidden until a shockwave wind-up begins, and it is
                // hidden again on release, death or reset.
                warning = CreateRing(world, transform, "Область удара босса", new Color(1, .22f, .08f)); warning.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// The ring is drawn in local space as a closed 64-point loop, so it follows its parent. It
        /// gets its own emissive material instance at 1.8 times the colour, which OnDestroy frees
        /// for the boss warning.
        /// </summary>
        public static LineRenderer CreateRing(RaidPrototype world, Transform parent, string label, Color color)
        { LineRenderer ring = new GameObject(label).AddComponent<LineRenderer>(); ring.transform.SetParent(parent, false); ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 64; ring.widthMultiplier = .13f;
            Material material = new Material(world.SurfaceShader) { color = color }; material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * 1.8f); ring.sharedMaterial = material; ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; SetRingRadius(ring, ShockwaveRadius); return ring;
        }
        /// <summary>
        /// Points are spaced evenly around a circle 0.14 above the parent's origin. For example,
        /// point 16 sits at a quarter turn, at (0, 0.14, radius).
        /// </summary>
        public static void SetRingRadius(LineRenderer ring, float radius) { for (int i = 0; i < 64; i++) { float angle = i * Mathf.PI * 2 / 64; ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, .14f, Mathf.Sin(angle) * radius)); } }
        /// <summary>
        /// Clearing Available freezes Update and makes Hit, ApplyPoison and ResolveStrike do
        /// nothing. The boss's first shockwave is held back 2 seconds.
        /// </summary>
        public bool Available = true; private float shockCooldown = 2;
        /// <summary>
        /// A dead non-boss counts respawn down, but it revives only once the hero is more than 3.5
        /// units from home, so it never reappears on top of them. The counter keeps falling below
        /// zero until then. Bosses, and opening enemies whose respawns are disallowed, stay dead.
        /// </summary>
        private void Update()
        { if (world.Paused || world.PermanentlyDead || !Available || world.ControlsLocked || world.Opening != null && (world.Opening.AtHome || !world.Opening.HasClub && !world.Progress.HasGluttony)) return; float delta = Time.deltaTime; TickPoison(delta); if (!Alive) { if (IsBoss || world.Opening != null && !world.Opening.RespawnsAllowed) return; respawn -= delta; if (respawn <= 0 && Vector3.Distance(world.Hero.position, home) > 3.5f) { health = maxHealth; transform.position = home; body.gameObject.SetActive(true); cooldown = 1; } return; }
            flash = Mathf.Max(0, flash - delta);
            // Regrowth heals SkillPower per second up to maximum health. ManaSpring refills mana
            // the same way, capped at 100 times the multiplier.
            if (IsBoss && Location != null && Location.Talent == RaidTalent.Regrowth) health = Mathf.Min(maxHealth, health + SkillPower * delta);
            if (IsBoss && Location != null && Location.Talent == RaidTalent.ManaSpring) mana = Mathf.Min(100 * StatMultiplier, mana + SkillPower * delta);
            // Scale is rebuilt every frame from the kind, with a 7% swell while the hit flash
            // lasts.
            body.localScale = Vector3.one * (IsBoss ? 1.5f : veteran ? 1.12f : 1) * (flash > 0 ? 1.07f : 1);
            float d = Vector3.Distance(world.Hero.position, transform.position); cooldown -= delta;
            // A boss resets fully through ReturnHome as soon as the hero dies or leaves the boss
            // room.
            if (IsBoss) { if (world.Dead || !world.Dungeon.IsBossRoom(world.Hero.position)) { ReturnHome(); return; } shockCooldown -= delta; }
            // During a wind-up the enemy only wobbles and does not move. When the wind-up expires,
            // a pending shockwave uses boss damage times ShockwavePower over the 4.8 radius;
            // otherwise a normal strike with fixed fallback damage applies when there is no
            // balance.
            if (windup > 0) { windup -= delta; body.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(windup * 18) * 9); if (windup <= 0) { if (shockwavePending) { ShockwaveCount++; warning.gameObject.SetActive(false); ResolveStrike((Balance != null ? Balance.BossDamage : 18) * ShockwavePower, ShockwaveRadius); shockwavePending = false; } else ResolveStrike(Balance != null ? (IsBoss ? Balance.BossDamage : Balance.MobDamage * (veteran ? 1.3f : 1)) : (IsBoss ? 18f : IsSkeleton ? (veteran ? 6f : 4f) : (veteran ? 13f : 8f)), IsBoss ? 3.1f : 2.45f); } return; }
            // Sight needs the hero within 25 units and a clear line between them.
            body.localRotation = Quaternion.identity; bool sees = d < 25 && world.Dungeon.LineClear(transform.position, world.Hero.position);
            // Seeing the hero within 10 units (at any sighted range for a boss) refreshes 5
            // seconds of aggro, which then decays. Chasing also stops beyond 25 units.
            if ((d < 10 || IsBoss) && sees && !world.Dead) aggroRemaining = 5; else aggroRemaining -= delta; bool chase = aggroRemaining > 0 && d < 25 && !world.Dead; Vector3 destination = chase ? world.Hero.position : home; Vector3 toward = destination - transform.position; toward.y = 0; bool blocked = !world.Dungeon.LineClear(transform.position, destination);
            // Pathfinding runs only when the straight line is blocked, and the route is recomputed
            // at most every 0.65 seconds. Waypoints closer than 0.4 are skipped, and an exhausted
            // route yields no movement.
            if (blocked) { routeTimer -= delta; if (route == null || routeTimer <= 0) { route = world.Dungeon.FindPath(transform.position, destination); waypoint = 0; routeTimer = .65f; } while (waypoint < route.Count && Vector3.Distance(transform.position, route[waypoint]) < .4f) waypoint++; toward = waypoint < route.Count ? route[waypoint] - transform.position : Vector3.zero; }
            // When chasing in the open the enemy halts within 1.65 units, which is inside melee
            // range. Otherwise it stops within 0.15 of its target.
            float travel = (chase ? IsBoss ? 2.4f : veteran ? 2.6f : 3.1f : 2) * StatMultiplier; bool moving = toward.magnitude > (chase && !blocked ? 1.65f : .15f);
            // Living allies closer than about 1.14 units (squared distance 1.3) push the heading
            // apart. If the full step is blocked, the x and z parts are tried separately, letting
            // the enemy slide along walls.
            if (moving) { Vector3 move = toward.normalized; foreach (RaidEnemy other in world.Enemies) { if (other == this || !other.Alive) continue; Vector3 away = transform.position - other.transform.position; if (away.sqrMagnitude < 1.3f && away.sqrMagnitude > .001f) move += away.normalized * .8f; } Vector3 step = Vector3.ClampMagnitude(move, 1) * travel * delta; Vector3 tentative = transform.position + step; if (world.Dungeon.CanOccupy(tentative, .4f)) transform.position = tentative; else { tentative = transform.position + new Vector3(step.x, 0, 0); if (world.Dungeon.CanOccupy(tentative, .4f)) transform.position = tentative; tentative = transform.position + new Vector3(0, 0, step.z); if (world.Dungeon.CanOccupy(tentative, .4f)) transform.position = tentative; } transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward), delta * 8); }
            gait += delta * 10; leftLeg.localRotation = Quaternion.Euler(moving ? Mathf.Sin(gait) * 23 : 0, 0, 0); rightLeg.localRotation = Quaternion.Euler(moving ? -Mathf.Sin(gait) * 23 : 0, 0, 0);
            // Dividing every timer by StatMultiplier makes stronger enemies act faster. A
            // shockwave also costs 10 mana. The melee branch below uses a 1.8-second base
            // interval, and Haste adds SkillPower × 0.04 attacks per second: with SkillPower 5 the
            // rate becomes 0.556 + 0.2 = 0.756, giving about 1.32 seconds.
            if (IsBoss && chase && d < 6 && shockCooldown <= 0 && cooldown <= 0 && mana >= 10) { shockwavePending = true; windup = 1.25f / StatMultiplier; cooldown = 2.3f / StatMultiplier; shockCooldown = 6 / StatMultiplier; mana -= 10; warning.gameObject.SetActive(true); world.Notify("Надзиратель готовит круговой удар — выйдите за красное кольцо!"); }
            else if (chase && d < (IsBoss ? 2.7f : 2) && sees && cooldown <= 0) { windup = .65f / StatMultiplier; cooldown = 1 / (1 / 1.8f + (IsBoss && Location != null && Location.Talent == RaidTalent.Haste ? SkillPower * .04f : 0)); cooldown /= StatMultiplier; }
        }
        /// <summary>
        /// Range and line of sight are checked again when the strike lands, so a hero who stepped
        /// away or behind cover during the wind-up is shown an evasion instead. The damage
        /// world.Damage reports as dealt feeds the boss's life steal.
        /// </summary>
        public void ResolveStrike(float damage, float reach)
        { if (world.Dead || world.Paused || world.ControlsLocked || !Alive || !Available) return; if (Vector3.Distance(transform.position, world.Hero.position) >= reach || !world.Dungeon.LineClear(transform.position, world.Hero.position)) { world.ShowEvasion(); return; } if (IsBoss && Location != null && Location.Talent == RaidTalent.Precision && UnityEngine.Random.value < SkillPower) damage *= 1.25f; if (IsBoss && Location != null && Location.Talent == RaidTalent.BloodFury && HealthFraction < .3f) damage *= 1 + SkillPower; if (IsBoss && Location != null && Location.Talent == RaidTalent.GiantForce) damage += SkillPower * StatMultiplier; float dealt = world.Damage(damage, this, IsBoss && Location != null && Location.Talent == RaidTalent.MagicWard); HealFromStrike(dealt); }
        /// <summary>
        /// Only a living boss heals, by dealt damage times LifeStealPower, capped at maximum
        /// health.
        /// </summary>
        private void HealFromStrike(float damage) { if (IsBoss && Alive && damage > 0) health = Mathf.Min(maxHealth, health + damage * LifeStealPower); }
        /// <summary>
        /// Returns the health actually removed, which is never more than what remained, or 0 when
        /// the enemy is dead, unavailable or the run has permanently ended.
        /// </summary>
        public float Hit(float damage, bool magical = false)
        { if (!Alive || !Available || world.PermanentlyDead) return 0; damage = Mathf.Max(0, damage);
            // In the opening chapter, before a weapon is chosen, a location-less boss cannot drop
            // below half health. For example, at 340 of 650 a hit of 50 removes only 15, reaches
            // the 325 floor and starts the fall.
            if (IsBoss && Location == null && world.Opening != null && !world.Opening.HasChosenWeapon) { float floor = maxHealth * .5f; float actual = Mathf.Min(damage, Mathf.Max(0, health - floor)); health -= actual; flash = .15f; if (health <= floor + .0001f) world.Opening.BeginFall(); return actual; }
            // Skin and ward reductions clamp SkillPower to between 0 and 1, so a hit is never
            // increased or made negative.
            if (IsBoss && !magical && Location != null && Location.Talent == RaidTalent.StoneSkin) damage *= 1 - Mathf.Clamp01(SkillPower);
            if (IsBoss && magical && Location != null && Location.Talent == RaidTalent.MagicWard) damage *= 1 - Mathf.Clamp01(SkillPower);
            // After a weapon is chosen but before gluttony is gained, the boss is held at 10%
            // health and the run ends permanently.
            if (IsBoss && world.Opening != null && world.Opening.HasChosenWeapon && !world.Progress.HasGluttony && health - damage <= maxHealth * .1f) { float actual = Mathf.Max(0, health - maxHealth * .1f); health = maxHealth * .1f; flash = .15f; world.EndRunPermanently(); return actual; }
            float hit = Mathf.Min(health, damage); health = Mathf.Max(0, health - damage); flash = .15f;
            // Death cancels any wind-up, hides the warning and body, and clears poison. Respawn is
            // set to 30 seconds, or to infinity for a boss so it never returns.
            if (health <= 0) { windup = 0; respawn = IsBoss ? float.PositiveInfinity : RespawnDelaySeconds; poisonRemaining = 0; if (warning != null) warning.gameObject.SetActive(false); body.gameObject.SetActive(false); world.Absorb(this); }
            return hit;
        }
        /// <summary>
        /// Timers, aggro and the cached route are cleared so the next chase starts fresh. A boss
        /// that is still alive also regains full health and mana.
        /// </summary>
        public void ReturnHome()
        { poisonRemaining = 0; transform.position = home; windup = 0; cooldown = 1; aggroRemaining = 0; route = null; if (IsBoss) { if (Alive) { health = maxHealth; mana = 100 * StatMultiplier; } shockwavePending = false; shockCooldown = 2; body.localRotation = Quaternion.identity; if (warning != null) warning.gameObject.SetActive(false); } }
        /// <summary>
        /// These are the materials created with new in Initialize and CreateRing. The shared source
        /// materials passed in are left alone.
        /// </summary>
        void OnDestroy() { foreach (Material material in new Material[] { flesh, hitMaterial, groundMaterial, warning != null ? warning.sharedMaterial : null }) if (material != null) Destroy(material); }
    }
}
