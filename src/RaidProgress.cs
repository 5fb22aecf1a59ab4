/*
 * Tracks a raid character's progression: level, experience, kills, stats, satiety, owned skills,
 * body form and settlement flags. Each value sits in a RaidProtectedInt or RaidProtectedFloat
 * wrapper, and absorbed stats are stored as integer hundredths. Kills go through Absorb or
 * AbsorbEnemy, which add stats and food and then level up in a loop against ExperienceRequiredAt
 * until experience runs short or LevelLimit is reached. Combat values such as damage, strength,
 * attack speed, crits and resistances are worked out on every read from the stored values, the
 * form multipliers, the equipped weapon, gear and skill powers. Capture and Restore copy the state
 * to and from RaidProfileData.
 */
using System;
using UnityEngine;

namespace Gluttony.Raid
{
    [Serializable]
    public sealed class RaidProgress
    {
        public const string KingsRingDescription = "С этим кольцом ты получаешь навыки и право управлять народами, и твое право не оспаримо!";
        public const string KingsRingInscription = "Надпись на кольце:\nТвоя власть неоспорима.";

        /// <summary>
        /// Level starts at 1; the Level setter refuses anything below 1.
        /// </summary>
        private readonly RaidProtectedInt protectedLevel = new RaidProtectedInt(1);
        private readonly RaidProtectedInt protectedExperience = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedKills = new RaidProtectedInt(0);
        /// <summary>
        /// Absorbed stats hold hundredths, so an absorbed strength of 2.5 is stored as 250.
        /// </summary>
        private readonly RaidProtectedInt protectedAbsorbedStrength = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedBaseDexterity = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedBaseIntellect = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedAbsorbedDexterity = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedAbsorbedIntellect = new RaidProtectedInt(0);
        /// <summary>
        /// Boolean flags are stored as 0 or 1. Their getters compare with 1, so any other stored
        /// value reads as false. Gluttony starts owned until BeginOpening clears it.
        /// </summary>
        private readonly RaidProtectedInt protectedHasGluttony = new RaidProtectedInt(1);
        private readonly RaidProtectedInt protectedHasAppraisal = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedTrainedStrength = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedIsGhoul = new RaidProtectedInt(0);
        public const int BaseAttackSpeed = 30;
        /// <summary>
        /// Together with PeacefulPeriodSeconds this means 1% of MaxSatiety is lost every 600
        /// seconds; at MaxSatiety 100 that is about 0.00167 per second.
        /// </summary>
        public const float PeacefulFractionPerPeriod = 0.01f;
        public const float PeacefulPeriodSeconds = 600f;
        /// <summary>
        /// Used by MaxHealth: a strength of 10 gives 100 + 10 * 2 = 120 health.
        /// </summary>
        public const int HealthPerStrength = 2;
        private readonly RaidProtectedInt protectedGearStrength = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedGearDexterity = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedGearIntellect = new RaidProtectedInt(0);
        /// <summary>
        /// Null means no weapon; every stat that reads it falls back to 0.
        /// </summary>
        private RaidWeaponInfo equippedWeapon;
        private readonly RaidProtectedInt protectedElfRescued = new RaidProtectedInt(0);
        private readonly RaidProtectedInt population = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedHasKingsRing = new RaidProtectedInt(0);
        private readonly RaidProtectedInt advancedForm = new RaidProtectedInt(0);

        /// <summary>
        /// These arrays run in parallel and are indexed by (int)RaidTalent, so every talent value
        /// must lie in 0..RaidSkills.Count-1. A power of 0 means the skill is not owned.
        /// selectedSkills marks active skills in the loadout, and skillEffects marks selected
        /// active skills whose effect is currently switched on.
        /// </summary>
        private readonly RaidProtectedFloat[] skillPowers = new RaidProtectedFloat[RaidSkills.Count];
        private readonly RaidProtectedFloat[] nextSkillChances = new RaidProtectedFloat[RaidSkills.Count];
        private readonly RaidProtectedInt[] skillWins = new RaidProtectedInt[RaidSkills.Count];
        private readonly RaidProtectedInt[] skillBossKills = new RaidProtectedInt[RaidSkills.Count];
        private readonly bool[] selectedSkills = new bool[RaidSkills.Count];
        private readonly bool[] skillEffects = new bool[RaidSkills.Count];
        private readonly RaidProtectedInt protectedPoisonAttackSelected = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedGoddessMet = new RaidProtectedInt(0);
        private readonly RaidProtectedInt protectedRaidLoadoutLocked = new RaidProtectedInt(0);

        /// <summary>
        /// The starting base damage is 18; BeginOpening lowers it to 10.
        /// </summary>
        private readonly RaidProtectedInt protectedBaseDamage = new RaidProtectedInt(18);
        /// <summary>
        /// int.MaxValue leaves level growth uncapped until SetLevelLimit is called.
        /// </summary>
        private readonly RaidProtectedInt protectedLevelLimit = new RaidProtectedInt(int.MaxValue);
        private readonly RaidProtectedInt protectedSatietyActive = new RaidProtectedInt(1);
        private readonly RaidProtectedFloat protectedSatiety = new RaidProtectedFloat(65f);
        private readonly RaidProtectedFloat protectedMaxSatiety = new RaidProtectedFloat(100f);
        /// <summary>
        /// Stage 1 means enemy stats are absorbed at 30% (see AbsorptionPercentAt).
        /// </summary>
        private readonly RaidProtectedInt swordStage = new RaidProtectedInt(1);

        /// <summary>
        /// The checked setters call RaidDataGuard.Report on invalid input and keep the old value
        /// rather than clamping it.
        /// </summary>
        public int Level { get => protectedLevel.Value; set { if (value < 1) { RaidDataGuard.Report(); return; } protectedLevel.Value = value; } }
        public int Experience { get => protectedExperience.Value; set { if (value < 0) { RaidDataGuard.Report(); return; } protectedExperience.Value = value; } }
        public int Kills { get => protectedKills.Value; set { if (value < 0) { RaidDataGuard.Report(); return; } protectedKills.Value = value; } }
        /// <summary>
        /// Reads divide the stored hundredths by 100. Writes round through SetHundredths, so 1.234
        /// is stored as 123.
        /// </summary>
        public float AbsorbedStrength { get => protectedAbsorbedStrength.Value / 100f; set => SetHundredths(protectedAbsorbedStrength, value); }
        public int BaseDexterity { get => protectedBaseDexterity.Value; set { if (value < 0) { RaidDataGuard.Report(); return; } protectedBaseDexterity.Value = value; } }
        public int BaseIntellect { get => protectedBaseIntellect.Value; set { if (value < 0) { RaidDataGuard.Report(); return; } protectedBaseIntellect.Value = value; } }
        public float AbsorbedDexterity { get => protectedAbsorbedDexterity.Value / 100f; set => SetHundredths(protectedAbsorbedDexterity, value); }
        public float AbsorbedIntellect { get => protectedAbsorbedIntellect.Value / 100f; set => SetHundredths(protectedAbsorbedIntellect, value); }
        /// <summary>
        /// The private setters mean these flags change only through the named methods below or
        /// through Restore.
        /// </summary>
        public bool HasGluttony { get => protectedHasGluttony.Value == 1; private set => protectedHasGluttony.Value = value ? 1 : 0; }
        public bool HasAppraisal { get => protectedHasAppraisal.Value == 1; private set => protectedHasAppraisal.Value = value ? 1 : 0; }
        public int TrainedStrength { get => protectedTrainedStrength.Value; private set => protectedTrainedStrength.Value = value; }
        public bool IsGhoul { get => protectedIsGhoul.Value == 1; private set => protectedIsGhoul.Value = value ? 1 : 0; }
        public int GearStrength { get => protectedGearStrength.Value; private set => protectedGearStrength.Value = value; }
        public int GearDexterity { get => protectedGearDexterity.Value; private set => protectedGearDexterity.Value = value; }
        public int GearIntellect { get => protectedGearIntellect.Value; private set => protectedGearIntellect.Value = value; }
        /// <summary>
        /// Replaces the gear bonuses rather than adding to them; negative inputs become 0.
        /// </summary>
        public void SetGearBonuses(int strength, int dexterity, int intellect)
        {
            GearStrength = Mathf.Max(0, strength);
            GearDexterity = Mathf.Max(0, dexterity);
            GearIntellect = Mathf.Max(0, intellect);
        }
        public bool ElfRescued { get => protectedElfRescued.Value == 1; private set => protectedElfRescued.Value = value ? 1 : 0; }
        public int VillagePopulation => population.Value;
        /// <summary>
        /// Adds at most 2 residents per call, and a negative count adds none. The result is capped
        /// at capacity: population 4, count 5 and capacity 5 gives min(5, 4 + 2) = 5. If population
        /// already exceeds capacity, the Min lowers it to capacity.
        /// </summary>
        internal void AddResidents(int count, int capacity) => population.Value = Mathf.Min(capacity, population.Value + Mathf.Clamp(count, 0, 2));
        public void RecruitElf()
        {
            ElfRescued = true;
            // Rescuing the elf makes sure at least one resident exists.
            population.Value = Mathf.Max(1, population.Value);
        }
        public bool HasKingsRing { get => protectedHasKingsRing.Value == 1; private set => protectedHasKingsRing.Value = value ? 1 : 0; }
        public bool CanCommandPeoples => HasKingsRing;
        public bool CanManageSettlement => HasKingsRing;
        public void GrantKingsRing() => HasKingsRing = true;
        public int AdvancedForm => advancedForm.Value;
        /// <summary>
        /// Needs level 25, ghoul form and no advanced form yet. Once a form is chosen,
        /// CanAscendHigher stays false, so the choice can be made only once.
        /// </summary>
        public bool CanAscendHigher => Level >= 25 && IsGhoul && AdvancedForm == 0;
        /// <summary>
        /// Choice 2 and choice 1 get their own names; every other value, including 3, gets the
        /// third name.
        /// </summary>
        public static string AdvancedFormName(int choice) { return choice == 2 ? "ВЫСШИЙ ГУЛЬ" : choice == 1 ? "ОРК" : "НИЗШИЙ ТЁМНЫЙ ЭЛЬФ"; }
        /// <summary>
        /// An advanced form takes precedence over the ghoul or base name.
        /// </summary>
        public string FormName { get { return AdvancedForm > 0 ? AdvancedFormName(AdvancedForm) : (IsGhoul ? "ГУЛЬ" : "СКЕЛЕТ"); } }
        /// <summary>
        /// Refuses choices outside 1..3 and any call made while CanAscendHigher is false.
        /// </summary>
        public bool AscendHigher(int choice) { if (!CanAscendHigher || choice < 1 || choice > 3) return false; advancedForm.Value = choice; return true; }
        public bool CanAscendGhoul => Level >= 10 && !IsGhoul;
        public bool PoisonAttackSelected { get => protectedPoisonAttackSelected.Value == 1; private set => protectedPoisonAttackSelected.Value = value ? 1 : 0; }
        /// <summary>
        /// Refused while the loadout is locked. Selecting also needs the poison talent, but
        /// deselecting needs nothing else.
        /// </summary>
        public bool SelectPoisonAttack(bool selected) { if (RaidLoadoutLocked || (selected && !HasTalent(RaidTalent.AttackPoison))) return false; PoisonAttackSelected = selected; return true; }
        /// <summary>
        /// Uses the raw skill power, not EffectiveSkillPower, so poison does not depend on
        /// skillEffects.
        /// </summary>
        public float BasicPoisonChance => PoisonAttackSelected ? SkillPower(RaidTalent.AttackPoison) : 0f;
        /// <summary>
        /// The unlocked rank starts at 1 for power 0.33 and rises by one per 0.05 above it. For
        /// example, power 0.43 gives round(2) + 1 = 3, and powers below 0.33 still give at least 1.
        /// One more rank is added if the roll is within [0,1] and below the next-skill chance, or
        /// if that chance has reached 1. Rolls outside [0,1] never add a rank.
        /// </summary>
        public int RollAttackRank(float roll)
        {
            if (!HasTalent(RaidTalent.AttackPoison)) return 1;
            const float increment = 0.05f;
            int unlocked = Mathf.Max(1, Mathf.RoundToInt((SkillPower(RaidTalent.AttackPoison) - 0.33f) / increment) + 1);
            float chance = NextSkillChance(RaidTalent.AttackPoison);
            return unlocked + (roll >= 0f && roll <= 1f && (chance >= 1f || roll < chance) ? 1 : 0);
        }
        public bool GoddessMet { get => protectedGoddessMet.Value == 1; private set => protectedGoddessMet.Value = value ? 1 : 0; }
        /// <summary>
        /// Only records that the goddess was met; the level cap changes only through SetLevelLimit.
        /// </summary>
        public void AcceptDivineLimit() => GoddessMet = true;
        public bool RaidLoadoutLocked { get => protectedRaidLoadoutLocked.Value == 1; private set => protectedRaidLoadoutLocked.Value = value ? 1 : 0; }
        /// <summary>
        /// While locked, SelectActive and SelectPoisonAttack refuse changes, and AcquireSkill stops
        /// auto-selecting new active skills. Restore always unlocks.
        /// </summary>
        public void BeginRaidLoadout() => RaidLoadoutLocked = true;
        public void EndRaidLoadout() => RaidLoadoutLocked = false;
        public int ActiveSkillCount { get { int c = 0; foreach (bool selected in selectedSkills) if (selected) c++; return c; } }
        public bool IsActiveSelected(RaidTalent skill) => RaidSkills.IsActive(skill) && selectedSkills[(int)skill];
        /// <summary>
        /// Results follow the order of RaidSkills.Active, not the order in which skills were
        /// selected.
        /// </summary>
        public RaidTalent[] SelectedActiveSkills()
        {
            var result = new System.Collections.Generic.List<RaidTalent>();
            foreach (RaidTalent skill in RaidSkills.Active) if (IsActiveSelected(skill)) result.Add(skill);
            return result.ToArray();
        }
        /// <summary>
        /// Needs an unlocked loadout and an owned active skill. A new selection is refused once
        /// ActiveSkillCount reaches RaidSkills.ActiveLimit, but re-selecting an already selected
        /// skill still succeeds at the limit. Deselecting also switches the skill's effect off.
        /// </summary>
        public bool SelectActive(RaidTalent skill, bool selected)
        {
            if (RaidLoadoutLocked || !RaidSkills.IsActive(skill) || !HasTalent(skill)) return false;
            if (selected && !IsActiveSelected(skill) && ActiveSkillCount >= RaidSkills.ActiveLimit) return false;
            selectedSkills[(int)skill] = selected;
            if (!selected) skillEffects[(int)skill] = false;
            return true;
        }
        /// <summary>
        /// The effect can be on only for a selected, owned skill; any other request stores false.
        /// </summary>
        public void SetSkillEffect(RaidTalent skill, bool active) => skillEffects[(int)skill] = active && IsActiveSelected(skill) && HasTalent(skill);
        /// <summary>
        /// Active skills add power only while their effect is on. Passive skills always give their
        /// full power.
        /// </summary>
        public float EffectiveSkillPower(RaidTalent skill) => RaidSkills.IsActive(skill) && !skillEffects[(int)skill] ? 0f : SkillPower(skill);
        public float SkillPower(RaidTalent talent) => skillPowers[(int)talent];
        public float NextSkillChance(RaidTalent talent) => nextSkillChances[(int)talent];
        public int WinsSinceSkillUpgrade(RaidTalent talent) => skillWins[(int)talent];
        public bool HasTalent(RaidTalent talent) => SkillPower(talent) > 0f;
        /// <summary>
        /// Accepts only a finite power strictly above the current one, so equal or weaker offers
        /// are refused. An upgrade resets the next-stronger chance to 5% and the win counter to 0.
        /// A new active skill is selected automatically if the loadout is unlocked and a slot is
        /// free.
        /// </summary>
        public bool AcquireSkill(RaidTalent talent, float power)
        {
            if (float.IsNaN(power) || float.IsInfinity(power) || power <= SkillPower(talent)) return false;
            int index = (int)talent;
            skillPowers[index] = power;
            nextSkillChances[index] = 0.05f;
            skillWins[index] = 0;
            if (RaidSkills.IsActive(talent) && !RaidLoadoutLocked && ActiveSkillCount < RaidSkills.ActiveLimit) selectedSkills[index] = true;
            return true;
        }
        /// <summary>
        /// A non-positive or non-finite power is refused before anything is counted. Otherwise the
        /// boss kill is always counted, and a refused offer adds a win and multiplies the chance by
        /// 1.55, capped at 1. Starting from 0.05 that gives 0.0775, then 0.120, and it reaches the
        /// cap after 7 refused offers (0.05 * 1.55^7 ≈ 1.07).
        /// </summary>
        public bool ReceiveBossSkill(RaidTalent talent, float power)
        {
            if (power <= 0f || float.IsNaN(power) || float.IsInfinity(power)) return false;
            int index = (int)talent;
            float before = SkillPower(talent);
            bool accepted = AcquireSkill(talent, power);
            skillBossKills[index]++;
            if (!accepted)
            {
                skillWins[index]++;
                nextSkillChances[index] = Mathf.Min(1f, nextSkillChances[index] * 1.55f);
            }
            // Numbers are formatted with the invariant culture so the log always uses a dot as the
            // decimal separator.
            Debug.Log("BOSS_SKILL_COUNTER skill=" + talent
                + " result=" + (accepted ? (before > 0f ? "replaced" : "learned") : "unchanged")
                + " boss_power=" + power.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                + " owned_power=" + SkillPower(talent).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                + " total_boss_kills=" + skillBossKills[index]
                + " wins_since_upgrade=" + skillWins[index]
                + " next_stronger_boss_percent=" + (nextSkillChances[index] * 100f).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            return accepted;
        }
        /// <summary>
        /// An unowned skill always rolls rank 1. Otherwise the location maps the owned power to a
        /// rank, and a roll below the next-stronger chance, with the same [0,1] rule as
        /// RollAttackRank, adds one.
        /// </summary>
        public int RollBossRank(RaidLocation location, float roll)
        {
            float currentPower = SkillPower(location.Talent);
            if (currentPower <= 0f) return 1;
            int current = location.RankForPower(currentPower);
            float chance = NextSkillChance(location.Talent);
            return current + (roll >= 0f && roll <= 1f && (chance >= 1f || roll < chance) ? 1 : 0);
        }
        public int RollWaveRank(float roll)
        {
            if (!HasWardenShockwave) return 1;
            // Multiplier 1.75 gives rank 1, 2.25 gives 2 and 2.75 gives 3. The 0.0001 keeps a
            // value computed as 2.2499999 from flooring down a rank.
            int current = Mathf.Max(1, Mathf.FloorToInt((ShockwaveMultiplier - 1.75f) / 0.5f + 0.0001f) + 1);
            float chance = NextSkillChance(RaidTalent.WardenShockwave);
            return current + (roll >= 0f && roll <= 1f && (chance >= 1f || roll < chance) ? 1 : 0);
        }
        /// <summary>
        /// A null location returns false. Otherwise the talent is learned at the power the location
        /// assigns to the rank, through AcquireSkill's stronger-only rule.
        /// </summary>
        public bool LearnTalent(RaidLocation location, int rank = 1) => location != null && AcquireSkill(location.Talent, location.SkillPower(rank));
        public bool AscendGhoul()
        {
            if (!CanAscendGhoul) return false;
            IsGhoul = true;
            return true;
        }
        /// <summary>
        /// The multiplier for damage and strength is 2.4 for form 1, 2 for form 2 and 1.7 for form
        /// 3. With no advanced form it is 1.5 for a ghoul and 1 otherwise.
        /// </summary>
        private float FormValue(float value) => value * (AdvancedForm == 1 ? 2.4f : AdvancedForm == 2 ? 2f : AdvancedForm == 3 ? 1.7f : IsGhoul ? 1.5f : 1f);
        private int baseDamage { get => protectedBaseDamage.Value; set => protectedBaseDamage.Value = value; }
        /// <summary>
        /// Only base damage is scaled by form: base 18 as a ghoul gives 27, plus the weapon's
        /// damage unscaled.
        /// </summary>
        public float Damage => FormValue(baseDamage) + (equippedWeapon?.Damage ?? 0);
        /// <summary>
        /// Dexterity uses its own form multipliers (1.5, 2, 2.3, ghoul 1.5). Weapon and gear
        /// dexterity are added after scaling.
        /// </summary>
        public float Dexterity => (BaseDexterity + AbsorbedDexterity) * (AdvancedForm == 1 ? 1.5f : AdvancedForm == 2 ? 2f : AdvancedForm == 3 ? 2.3f : IsGhoul ? 1.5f : 1f) + (equippedWeapon?.Dexterity ?? 0) + GearDexterity;
        /// <summary>
        /// Same pattern as Dexterity with different multipliers and no weapon term.
        /// </summary>
        public float Intellect => (BaseIntellect + AbsorbedIntellect) * (AdvancedForm == 1 ? 1.3f : AdvancedForm == 2 ? 1.8f : AdvancedForm == 3 ? 2.4f : IsGhoul ? 1.5f : 1f) + GearIntellect;
        public float HealthRegenPerSecond => SkillPower(RaidTalent.Regrowth);
        /// <summary>
        /// Each point of dexterity adds 1/600 to the dodge chance: 60 gives 10%, and 600 or more
        /// gives 100%.
        /// </summary>
        public float DodgeChance => Mathf.Clamp01(Dexterity / 600f);
        /// <summary>
        /// With no dexterity or haste the speed is 30, which gives 30 * 0.04 = 1.2 attacks per
        /// second and an interval of about 0.833 seconds.
        /// </summary>
        public float AttackSpeed => BaseAttackSpeed + Mathf.Max(0f, Dexterity) + Mathf.RoundToInt(EffectiveSkillPower(RaidTalent.Haste));
        public float AttacksPerSecond => AttackSpeed * 0.04f;
        public float AttackInterval => 1f / AttacksPerSecond;
        /// <summary>
        /// 100 dexterity adds 1% crit chance on top of the active Precision power, and the total is
        /// clamped to [0,1].
        /// </summary>
        public float CriticalChance => Mathf.Clamp01(Dexterity * 0.0001f + EffectiveSkillPower(RaidTalent.Precision));
        /// <summary>
        /// For example, strength 100 and dexterity 50 give 1.25 + 0.05 + 0.05 = 1.35; negative
        /// stats add nothing.
        /// </summary>
        public float CriticalMultiplier => 1.25f + Mathf.Max(0f, Strength) * 0.0005f + Mathf.Max(0f, Dexterity) * 0.001f;
        /// <summary>
        /// Each point of intellect gives 0.1% magic resistance, so 200 intellect gives 20% before
        /// MagicWard.
        /// </summary>
        public float MagicResistance => Mathf.Clamp01(Intellect * 0.001f + EffectiveSkillPower(RaidTalent.MagicWard));
        public float PhysicalResistance => Mathf.Clamp01(EffectiveSkillPower(RaidTalent.StoneSkin));
        /// <summary>
        /// ManaSpring counts at full power whether or not it is selected, because it uses
        /// SkillPower.
        /// </summary>
        public float ManaRegenPerSecond => Mathf.Max(0f, Intellect) * 0.05f + SkillPower(RaidTalent.ManaSpring);
        public int MaxMana => 100;
        /// <summary>
        /// The roll must be in [0, DodgeChance), so a negative roll never dodges. Critical applies
        /// the same rule.
        /// </summary>
        public bool Dodges(float roll) => roll >= 0f && roll < DodgeChance;
        public bool Critical(float roll) => roll >= 0f && roll < CriticalChance;
        /// <summary>
        /// Negative damage becomes 0 before resistance is applied.
        /// </summary>
        public float MitigateMagic(float damage) => Mathf.Max(0f, damage) * (1f - MagicResistance);
        /// <summary>
        /// Strength is added on top of Damage, so form scaling reaches attack damage through both
        /// terms.
        /// </summary>
        public float AttackDamage => Damage + Strength;
        /// <summary>
        /// An unknown id leaves the current weapon equipped.
        /// </summary>
        public bool EquipWeapon(string id)
        {
            RaidWeaponInfo weapon = RaidWeaponInfo.Find(id);
            if (weapon == null) return false;
            equippedWeapon = weapon;
            return true;
        }
        public int LevelLimit { get => protectedLevelLimit.Value; private set => protectedLevelLimit.Value = value; }
        public bool AtLevelLimit => Level >= LevelLimit;
        /// <summary>
        /// Level is never lowered here. If the current level is already at or above the new limit,
        /// experience is cleared.
        /// </summary>
        public void SetLevelLimit(int limit)
        {
            LevelLimit = limit;
            if (AtLevelLimit) Experience = 0;
        }
        public bool SatietyActive { get => protectedSatietyActive.Value == 1; private set => protectedSatietyActive.Value = value ? 1 : 0; }
        /// <summary>
        /// Puts the character into the opening state: no gluttony, satiety off and empty, base
        /// damage 10, no weapon and a level cap of 3.
        /// </summary>
        public void BeginOpening()
        {
            HasGluttony = false;
            SatietyActive = false;
            Satiety = 0f;
            MaxSatiety = 100f;
            baseDamage = 10;
            equippedWeapon = null;
            SetLevelLimit(3);
        }
        public void UnlockGluttony() => HasGluttony = true;
        /// <summary>
        /// Works only once gluttony is unlocked and satiety is not yet running, and it starts
        /// satiety full at 100.
        /// </summary>
        public bool ActivateSatiety()
        {
            if (!HasGluttony || SatietyActive) return false;
            SatietyActive = true;
            Satiety = 100f;
            MaxSatiety = 100f;
            return true;
        }
        public void LearnAppraisal() => HasAppraisal = true;
        public bool HasWardenShockwave => HasTalent(RaidTalent.WardenShockwave);
        public bool HasLifeSteal => HasTalent(RaidTalent.LifeSteal);
        public float LifeStealFraction => SkillPower(RaidTalent.LifeSteal);
        public float ShockwaveMultiplier => SkillPower(RaidTalent.WardenShockwave);
        public bool LearnLifeSteal(float fraction = 0.01f) => AcquireSkill(RaidTalent.LifeSteal, fraction);
        public bool LearnWardenShockwave(float multiplier = 1.75f) => AcquireSkill(RaidTalent.WardenShockwave, multiplier);
        /// <summary>
        /// This setter is public and unchecked, unlike the stat setters above.
        /// </summary>
        public float Satiety { get => protectedSatiety.Value; set => protectedSatiety.Value = value; }
        public float MaxSatiety { get => protectedMaxSatiety.Value; private set => protectedMaxSatiety.Value = value; }
        /// <summary>
        /// MaxSatiety 100 gives 100 * 0.01 / 600 ≈ 0.00167 per second.
        /// </summary>
        public float PeacefulLossPerSecond => MaxSatiety * PeacefulFractionPerPeriod / PeacefulPeriodSeconds;
        /// <summary>
        /// Returns the experience needed to go from this level to the next, as the Absorb loop uses
        /// it. Levels 1 to 30 come from the table; higher levels are computed, and levels below 1
        /// fall through to int.MaxValue.
        /// </summary>
        public static int ExperienceRequiredAt(int level)
        {
            switch (level)
            {
                case 1: return 15;
                case 2: return 50;
                case 3: return 75;
                case 4: return 125;
                case 5: return 250;
                case 6: return 450;
                case 7: return 650;
                case 8: return 950;
                case 9: return 1250;
                case 10: return 1500;
                case 11: return 1860;
                case 12: return 2195;
                case 13: return 2591;
                case 14: return 3083;
                case 15: return 3638;
                case 16: return 4293;
                case 17: return 5323;
                case 18: return 6388;
                case 19: return 7793;
                case 20: return 9274;
                case 21: return 11036;
                case 22: return 13685;
                case 23: return 16696;
                case 24: return 20369;
                case 25: return 25054;
                case 26: return 30315;
                case 27: return 36681;
                case 28: return 44017;
                case 29: return 52820;
                case 30: return 62856;
                default: return ExperienceBeyondTable(level);
            }
        }

        /// <summary>
        /// Starts from level 30's 62856 and grows it by 18% to 25% for each level from 31 up to the
        /// requested one. The percentage is derived deterministically from the level number. Level
        /// 31 therefore needs between 74170 and 78570. Every call repeats the whole chain, and the
        /// result is capped at int.MaxValue once it grows past it.
        /// </summary>
        private static int ExperienceBeyondTable(int level)
        {
            if (level < 1) return int.MaxValue;
            long required = ExperienceRequiredAt(30);
            for (int current = 31; current <= level; current++)
            {
                // The mixed value is taken as uint, so % 8 always gives 0..7 and the increase
                // stays within 18..25.
                uint mixed = (uint)(current * unchecked((int)2654435761u) ^ unchecked((int)0xB17A5EED));
                int increase = 18 + (int)(((mixed ^ (mixed >> 16)) % 8));
                // Adding 50 before dividing by 100 rounds the new requirement half up.
                required = (required * (100 + increase) + 50) / 100;
                if (required >= int.MaxValue) return int.MaxValue;
            }
            return (int)required;
        }

        public int RequiredExperience => ExperienceRequiredAt(Level);

        /// <summary>
        /// The target is first capped at LevelLimit. The sum starts from minus the current
        /// experience, so level 1 with 10 experience aiming at level 3 needs -10 + 15 + 50 = 55. It
        /// is summed in long and capped at int.MaxValue.
        /// </summary>
        public int ExperienceToLevel(int targetLevel)
        {
            targetLevel = Mathf.Min(targetLevel, LevelLimit);
            if (Level >= targetLevel) return 0;
            long total = -Experience;
            for (int level = Level; level < targetLevel; level++)
            {
                total += ExperienceRequiredAt(level);
                if (total >= int.MaxValue) return int.MaxValue;
            }
            return (int)Math.Min(int.MaxValue, Math.Max(0L, total));
        }

        /// <summary>
        /// Form scales only the natural part (10 + trained + absorbed); weapon, gear and rounded
        /// GiantForce are added unscaled. A ghoul with 10 absorbed strength gets (10 + 10) * 1.5 =
        /// 30.
        /// </summary>
        public float Strength => FormValue(10 + TrainedStrength + AbsorbedStrength)
            + (equippedWeapon?.Strength ?? 0) + GearStrength + Mathf.RoundToInt(EffectiveSkillPower(RaidTalent.GiantForce));
        public float MaxHealth => 100f + Strength * HealthPerStrength;

        /// <summary>
        /// Every call counts a kill. Without gluttony a kill gives exactly 1 experience and no
        /// stats or food, and at the level limit it gives no experience. Food counts only while
        /// satiety is active, and satiety never goes below 0. Stats are added in whole points
        /// converted to hundredths; a negative stat is reported and skipped.
        /// </summary>
        public int Absorb(int experience, int strength, float food, int dexterity = 0, int intellect = 0)
        {
            Kills++;
            if (!HasGluttony)
            {
                experience = 1;
                strength = 0;
                dexterity = 0;
                intellect = 0;
                food = 0f;
            }
            if (AtLevelLimit) experience = 0;
            if (!SatietyActive) food = 0f;
            long outstanding = (long)Experience + experience;
            AddHundredths(protectedAbsorbedStrength, strength * 100L);
            AddHundredths(protectedAbsorbedDexterity, dexterity * 100L);
            AddHundredths(protectedAbsorbedIntellect, intellect * 100L);
            Satiety = Mathf.Max(0f, Satiety + food);
            // A meal that pushes satiety above its maximum raises the maximum to match.
            MaxSatiety = Mathf.Max(MaxSatiety, Satiety);

            // Each pass pays the current level's requirement. Level 1 with 10 experience absorbing
            // 60 has 70: it pays 15 to reach level 2, then 50 to reach level 3, and stops with 5
            // left because 5 < 75, returning 2. Without gluttony each level also adds 2 trained
            // strength.
            int levels = 0;
            while (!AtLevelLimit && outstanding >= RequiredExperience)
            {
                outstanding -= RequiredExperience;
                Level++;
                if (!HasGluttony) TrainedStrength += 2;
                levels++;
            }
            // Experience is cleared when the cap is reached. A negative total is refused by the
            // Experience setter, which keeps the old value.
            Experience = AtLevelLimit ? 0 : (int)outstanding;
            return levels;
        }

        /// <summary>
        /// No satiety is lost in farm territory, without gluttony, or while satiety is inactive.
        /// Negative time counts as zero; 600 seconds at MaxSatiety 100 costs 1.
        /// </summary>
        public void TickPeaceful(float seconds, bool inFarmTerritory = false)
        {
            if (inFarmTerritory || !HasGluttony || !SatietyActive) return;
            Satiety = Mathf.Max(0f, Satiety - Mathf.Max(0f, seconds) * PeacefulLossPerSecond);
        }

        /// <summary>
        /// Absorbed stats are halved and re-rounded to hundredths, so 1.25 becomes 0.63. Experience
        /// uses integer division, so 7 becomes 3.
        /// </summary>
        public void ApplyFrenzyPenalty()
        {
            AbsorbedStrength /= 2f;
            AbsorbedDexterity /= 2f;
            AbsorbedIntellect /= 2f;
            Experience /= 2;
        }

        /// <summary>
        /// Writes the absorbed stats twice: as floored whole numbers and, with fractionalStats set
        /// to 1, as exact hundredths. Skill arrays are copied element by element so the snapshot
        /// does not share storage with this object. Active effects, the loadout lock, gear bonuses
        /// and the weapon are not written.
        /// </summary>
        public RaidProfileData Capture()
        {
            var d = new RaidProfileData
            {
                level = Level, xp = Experience, kills = Kills,
                strength = Mathf.FloorToInt(AbsorbedStrength), dexterity = BaseDexterity,
                intellect = BaseIntellect,
                absorbedDexterity = Mathf.FloorToInt(AbsorbedDexterity),
                absorbedIntellect = Mathf.FloorToInt(AbsorbedIntellect),
                trainedStrength = TrainedStrength, baseDamage = baseDamage, levelLimit = LevelLimit,
                satiety = Satiety, maxSatiety = MaxSatiety, gluttony = HasGluttony,
                appraisal = HasAppraisal, ghoul = IsGhoul, elf = ElfRescued, kingsRing = HasKingsRing, goddess = GoddessMet,
                satietyActive = SatietyActive, poisonSelected = PoisonAttackSelected
            };
            d.skillPowers = new float[RaidSkills.Count];
            d.chances = new float[RaidSkills.Count];
            d.wins = new int[RaidSkills.Count];
            d.bossKills = new int[RaidSkills.Count];
            d.selected = (bool[])selectedSkills.Clone();
            d.fractionalStats = 1;
            d.strengthHundredths = protectedAbsorbedStrength.Value;
            d.dexterityHundredths = protectedAbsorbedDexterity.Value;
            d.intellectHundredths = protectedAbsorbedIntellect.Value;
            d.swordStage = SwordStage; d.population = VillagePopulation; d.advancedForm = AdvancedForm;
            for (int i = 0; i < RaidSkills.Count; i++) { d.skillPowers[i] = skillPowers[i]; d.chances[i] = nextSkillChances[i]; d.wins[i] = skillWins[i]; d.bossKills[i] = skillBossKills[i]; }
            return d;
        }

        /// <summary>
        /// Assigns through the checked setters first, so an invalid saved value is reported and the
        /// current value is kept. When fractionalStats is 1, the exact hundredths then overwrite
        /// the whole-number absorbed stats. Every array in d must hold at least RaidSkills.Count
        /// entries.
        /// </summary>
        public void Restore(RaidProfileData d, string weapon)
        {
            Level = d.level;
            Experience = d.xp;
            Kills = d.kills;
            AbsorbedStrength = d.strength;
            BaseDexterity = d.dexterity;
            BaseIntellect = d.intellect;
            AbsorbedDexterity = d.absorbedDexterity;
            AbsorbedIntellect = d.absorbedIntellect;
            TrainedStrength = d.trainedStrength;
            baseDamage = d.baseDamage;
            LevelLimit = d.levelLimit;
            Satiety = d.satiety;
            MaxSatiety = d.maxSatiety;
            HasGluttony = d.gluttony;
            HasAppraisal = d.appraisal;
            IsGhoul = d.ghoul;
            ElfRescued = d.elf;
            HasKingsRing = d.kingsRing;
            GoddessMet = d.goddess;
            SatietyActive = d.satietyActive;
            PoisonAttackSelected = d.poisonSelected;
            // Restored state always starts unlocked with every active effect off.
            RaidLoadoutLocked = false;
            if (d.fractionalStats == 1)
            {
                protectedAbsorbedStrength.Value = d.strengthHundredths;
                protectedAbsorbedDexterity.Value = d.dexterityHundredths;
                protectedAbsorbedIntellect.Value = d.intellectHundredths;
            }
            // A stored sword stage of 0 is read as stage 1.
            swordStage.Value = d.swordStage == 0 ? 1 : d.swordStage;
            population.Value = d.population;
            advancedForm.Value = d.advancedForm;
            for (int i = 0; i < RaidSkills.Count; i++)
            {
                skillPowers[i] = d.skillPowers[i];
                nextSkillChances[i] = d.chances[i];
                skillWins[i] = d.wins[i];
                skillBossKills[i] = d.bossKills[i];
                selectedSkills[i] = d.selected[i];
                skillEffects[i] = false;
            }
            // A null or empty id means no weapon; otherwise the weapon is whatever
            // RaidWeaponInfo.Find returns for the id.
            equippedWeapon = string.IsNullOrEmpty(weapon) ? null : RaidWeaponInfo.Find(weapon);
            // Gear bonuses are not part of the snapshot and are cleared, so they have to be set
            // again after Restore.
            SetGearBonuses(0, 0, 0);
        }

        public int SwordStage => swordStage.Value;
        /// <summary>
        /// Stage 1 or below absorbs 30%, stage 2 50%, stage 3 75%, and stage 4 or above 100%.
        /// </summary>
        public static int AbsorptionPercentAt(int stage) { if (stage <= 1) return 30; switch (stage) { case 3: return 75; case 2: return 50; default: return 100; } }
        public int AbsorptionPercent => AbsorptionPercentAt(SwordStage);

        /// <summary>
        /// Rounds to hundredths with midpoints away from zero, so 0.125 becomes 13. NaN, infinite,
        /// negative or too-large values are reported and leave the target unchanged.
        /// </summary>
        private static void SetHundredths(RaidProtectedInt target, float value)
        {
            double rounded = Math.Round(value * 100d, MidpointRounding.AwayFromZero);
            if (double.IsNaN(rounded) || double.IsInfinity(rounded) || rounded < 0d || rounded > int.MaxValue)
            {
                RaidDataGuard.Report();
                return;
            }
            target.Value = (int)rounded;
        }

        /// <summary>
        /// Only non-negative amounts are accepted. The sum is taken in long so the int.MaxValue
        /// check sees the real total before the value is stored.
        /// </summary>
        private static void AddHundredths(RaidProtectedInt target, long amount)
        {
            long result = target.Value + amount;
            if (amount < 0L || result > int.MaxValue) { RaidDataGuard.Report(); return; }
            target.Value = (int)result;
        }

        /// <summary>
        /// Absorb runs with stats zeroed, so it handles only the kill, experience and food. The
        /// stats are then added scaled by the sword stage in hundredths: strength 3 at stage 1 adds
        /// 3 * 30 = 90, or 0.9. Without gluttony no stats are added. Leveling does not depend on
        /// these stats, so adding them after the level loop changes nothing there.
        /// </summary>
        public int AbsorbEnemy(int experience, int strength, float food, int dexterity = 0, int intellect = 0)
        {
            int levels = Absorb(experience, 0, food, 0, 0);
            if (!HasGluttony) return levels;
            int percent = AbsorptionPercent;
            AddHundredths(protectedAbsorbedStrength, (long)strength * percent);
            AddHundredths(protectedAbsorbedDexterity, (long)dexterity * percent);
            AddHundredths(protectedAbsorbedIntellect, (long)intellect * percent);
            return levels;
        }
    }
}
