/*
 * Describes the nine raid locations and how their skills scale, and works out enemy strength and
 * experience for a dungeon level. Each location's Id is both its index in All and its RaidTalent,
 * and it selects the skill's base value. RaidBalance.Evaluate builds a reference hero for the
 * dungeon level, measures how long kills should take, and sizes enemy health, damage and
 * experience from those times. AdjustPace nudges a pace factor toward a target of one level per
 * 420 seconds, and that factor feeds back into Evaluate.
 */
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidLocation
    {
        public readonly int Id;
        public readonly string Name;
        public readonly int RecommendedLevel;
        public readonly string BossName;
        public readonly string SkillName;
        public readonly int Strength;
        public readonly int Dexterity;
        public readonly int Intellect;
        public readonly int Food;
        public readonly Color Color;
        public readonly bool Skeletons;
        /// <summary>
        /// Relies on Id matching the RaidTalent value; ForTrial keeps the source Id, so this stays
        /// true for trial copies.
        /// </summary>
        public RaidTalent Talent => (RaidTalent)Id;
        private RaidLocation(int id, string name, int level, string boss, string skill, int strength, int dexterity, int intellect, int food, Color color, bool skeletons = false)
        {
            Id = id; Name = name; RecommendedLevel = level; BossName = boss; SkillName = skill;
            Strength = strength; Dexterity = dexterity; Intellect = intellect; Food = food; Color = color; Skeletons = skeletons;
        }
        public float SkillPower(int rank)
        {
            rank = Mathf.Max(1, rank);
            float[] baseValues = { 0.08f, 1f, 10f, 0.02f, 0.01f, 0.1f, 1f, 0.25f, 10f };
            // LifeSteal grows linearly with rank; every other skill gains 50% of its base per rank
            // above 1. Id 2 at rank 3 gives 10 × (1 + 0.5 × 2) = 20. Ranks below 1 count as 1.
            return Talent == RaidTalent.LifeSteal ? rank * baseValues[Id] : baseValues[Id] * (1f + 0.5f * (rank - 1));
        }
        public int RankForPower(float power)
        {
            // Reverses SkillPower. For a non-LifeSteal skill with base 10, power 20 gives 1 + (2 −
            // 1) × 2 = 3. The small epsilon stops a float result such as 2.9999 from flooring to
            // 2.
            float rank = Talent == RaidTalent.LifeSteal ? power / SkillPower(1) : 1f + (power / SkillPower(1) - 1f) * 2f;
            return Mathf.Max(1, Mathf.FloorToInt(rank + 0.0001f));
        }
        /// <summary>
        /// 1.75 at rank 1, plus 0.5 for each further rank.
        /// </summary>
        public static float WavePower(int rank) => 1.75f + 0.5f * (Mathf.Max(1, rank) - 1);
        public string PowerText(int rank)
        {
            float power = SkillPower(rank);
            if (Talent == RaidTalent.Regrowth) return power.ToString("0.#") + " ХП/с";
            if (Talent == RaidTalent.ManaSpring) return power.ToString("0.#") + " маны/с";
            if (Talent == RaidTalent.Haste) return "+" + power.ToString("0") + " скорости";
            if (Talent == RaidTalent.GiantForce) return "+" + power.ToString("0") + " силы";
            // Skills without their own unit are shown as percentages: a power of 0.08 prints as
            // 8%.
            return (power * 100f).ToString("0.#") + "%";
        }
        public static readonly RaidLocation[] All = new[]
        {
            new RaidLocation(0, "Каменные катакомбы", 5, "Каменный страж", "Каменная кожа", 1, 0, 0, 8, new Color(0.37f, 0.40f, 0.42f)),
            new RaidLocation(1, "Корневая пещера", 5, "Хранитель корней", "Живучесть", 2, 0, 0, 10, new Color(0.31f, 0.40f, 0.25f)),
            new RaidLocation(2, "Логово разбойников", 6, "Атаман", "Проворство", 1, 1, 0, 12, new Color(0.43f, 0.32f, 0.22f)),
            new RaidLocation(3, "Затопленные тоннели", 7, "Смотритель шлюзов", "Точный удар", 1, 1, 0, 12, new Color(0.25f, 0.39f, 0.43f)),
            new RaidLocation(4, "Кровавый склеп", 9, "Кровавый надзиратель", "Вампиризм", 2, 0, 1, 14, new Color(0.43f, 0.23f, 0.27f), true),
            new RaidLocation(5, "Забытый архив", 11, "Страж печатей", "Магический покров", 1, 0, 1, 14, new Color(0.34f, 0.29f, 0.46f)),
            new RaidLocation(6, "Шахта туманов", 15, "Пожиратель тумана", "Источник маны", 2, 0, 1, 16, new Color(0.30f, 0.42f, 0.43f)),
            new RaidLocation(7, "Пепельные подземелья", 20, "Пепельный палач", "Кровавая ярость", 2, 1, 0, 18, new Color(0.43f, 0.32f, 0.30f)),
            new RaidLocation(8, "Бездна старого форта", 25, "Рыцарь бездны", "Сила великана", 3, 0, 1, 20, new Color(0.27f, 0.30f, 0.37f))
        };
        public static readonly RaidLocation Ascension = new RaidLocation(0, "Испытание возвышения", 10, "Страж возвышения", "Каменная кожа", 2, 1, 1, 16, new Color(0.40f, 0.35f, 0.24f));
        public static RaidLocation ForTrial(RaidLocation source)
        {
            // A null source falls back to All[4]. The trial copy keeps the source's Id, skill and
            // stats but uses the trial name, level 10 and its own color.
            source = source ?? All[4];
            return new RaidLocation(source.Id, "Испытание возвышения", 10, "Возвышенный " + source.BossName, source.SkillName, source.Strength, source.Dexterity, source.Intellect, source.Food, new Color(0.40f, 0.35f, 0.24f), source.Skeletons);
        }
    }

    public sealed class RaidBalance
    {
        public const float TargetLevelSeconds = 420f;
        public float MobHealth, BossHealth, MobDamage, BossDamage, KillSeconds, BossSeconds, Difficulty;
        public int DungeonLevel, Experience, BossExperience;
        public float StatMultiplier = 1f;
        public static float AdjustPace(float current, float seconds, float experienceInLevels, int kills)
        {
            // Samples under 60 seconds, under 8 kills or with no experience leave the pace
            // unchanged. Otherwise the factor is seconds per level relative to 420: 630 s for one
            // level gives 1.5, which is clamped to 1.35. Moving a quarter of the way from 1 gives
            // 1.0875.
            if (seconds < 60f || kills < 8 || experienceInLevels <= 0f) return current;
            float rawError = seconds / experienceInLevels / TargetLevelSeconds;
            float error = Mathf.Clamp(rawError, 0.75f, 1.35f);
            return Mathf.Clamp(Mathf.Lerp(current, current * error, 0.25f), 0.75f, 1.35f);
        }
        public static RaidBalance Evaluate(RaidProgress player, RaidLocation location, float pace = 1f, int rank = 1, bool trial = false, int dungeonLevel = 0)
        {
            int level = Mathf.Max(1, dungeonLevel > 0 ? dungeonLevel : location.RecommendedLevel);
            // The reference hero scales with level above 5: level 7 gives absorbed strength 65,
            // dexterity 6 and intellect 4. Below level 5 the values are floored at 0.
            RaidProgress reference = new RaidProgress { Level = level, AbsorbedStrength = Mathf.Max(0, 25 + (level - 5) * 20), BaseDexterity = Mathf.Max(0, (level - 5) * 3), BaseIntellect = Mathf.Max(0, (level - 5) * 2) };
            reference.EquipWeapon("sword");
            if (level > 10) reference.AscendGhoul();
            float stat = 1f;
            // Expected damage per hit includes criticals: chance × (multiplier − 1) is added on
            // top of the base hit.
            float hero = reference.AttackDamage * (1f + reference.CriticalChance * (reference.CriticalMultiplier - 1f));
            float speed = reference.AttacksPerSecond;
            float mobHits = 3.5f, bossPowerMultiplier = 25f, multiplier = trial ? 1.5f : 1f;
            // A mob should take 3.5 hits plus 4 seconds: at 1 attack per second that is 7.5 s.
            // Trials multiply the hit count, and so the health, by 1.5.
            float mobSeconds = mobHits * multiplier / speed + 4f;
            float bossSeconds = bossPowerMultiplier * (1f + 0.35f * (Mathf.Max(rank, 1) - 1)) * multiplier;
            float minDamage = Mathf.Max(2f, reference.MaxHealth * 0.07f);
            // Damage is raised to make up for dodging, but dodge above 60% is not counted, so the
            // factor never exceeds 2.5.
            float effectiveHealth = 1f / Mathf.Max(0.40f, 1f - reference.DodgeChance);
            // Experience per kill is the share of a level that the kill's time represents: 7.5 s
            // of a 420 s level gives 7.5/420 of levelNeed, scaled by pace and never below 1.
            int levelNeed = RaidProgress.ExperienceRequiredAt(level);
            return new RaidBalance
            {
                DungeonLevel = level, Difficulty = stat, StatMultiplier = multiplier,
                MobHealth = Mathf.Ceil(hero * mobHits) * multiplier,
                BossHealth = Mathf.Ceil(hero * speed * bossPowerMultiplier * (1f + 0.35f * (Mathf.Max(rank, 1) - 1))) * multiplier,
                MobDamage = Mathf.Ceil(minDamage * effectiveHealth) * multiplier,
                BossDamage = Mathf.Ceil(reference.MaxHealth * 0.12f * effectiveHealth * (1f + 0.20f * (Mathf.Max(rank, 1) - 1))) * multiplier,
                KillSeconds = mobSeconds, BossSeconds = bossSeconds,
                Experience = Mathf.Max(1, Mathf.RoundToInt(levelNeed * mobSeconds / TargetLevelSeconds * pace)),
                BossExperience = Mathf.Max(1, Mathf.RoundToInt(levelNeed * bossSeconds / TargetLevelSeconds * pace))
            };
        }
    }
}
