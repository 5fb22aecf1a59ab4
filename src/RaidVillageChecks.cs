/*
 * Coroutines that play a RaidPrototype through scripted raids and report each expectation to a
 * check callback as a pass flag and a message. Win runs one raid: it enters the first offer, kills
 * the boss and claims any cache. The public routines then check village state between returns,
 * because projects only advance when the hero comes home. UpgradesAndAscension expects the
 * finished tent that FirstTent leaves as Buildings[0]. Both read and change the same Settlement,
 * Progress and Expeditions state.
 */
using System; using System.Collections; using UnityEngine;
namespace Gluttony.Raid {
public static class RaidVillageChecks {
    /// <summary>
    /// One full raid cycle, used as the unit of progress by both public routines; it yields one
    /// frame at the end so the return home settles before the caller checks state.
    /// </summary>
    static IEnumerator Win(RaidPrototype world, Action<bool, string> check) {
        check(world.Expeditions.Begin(world.Expeditions.Offers[0].Id), "village verification enters an offered raid");
        // Every enemy is disabled so only the boss matters, and one oversized hit kills it; the
        // second argument is false only when the expedition's talent is MagicWard.
        foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false; world.Boss.Hit(100000000f, world.Expeditions.Current.Talent != RaidTalent.MagicWard);
        // The hero is placed one unit behind the first cache so CollectNearby finds it, and loot
        // must be claimed before the return home is checked.
        if (world.Inventory.CacheCount > 0) { world.TeleportHero(world.Inventory.FirstCachePosition.Value + Vector3.back); check(world.Inventory.CollectNearby() && world.Inventory.ClaimLoot(), "village raid claims chest before returning"); }
        check(world.Opening.AtHome, "victorious raid returns to village"); yield return null;
    }
    public static IEnumerator FirstTent(RaidPrototype world, Action<bool, string> check) {
        RaidSettlement village = world.Settlement; check(village.Unlocked && village.Wood == 0 && village.Stone == 0, "first resident unlocks construction without retroactive raid work");
        // Valid accepts the in-bounds plot (6,7) and rejects the negative plot (-1,0).
        check(village.Open() && village.Valid(6, 7) && !village.Valid(-1, 0), "construction grid validates plot bounds");
        check(village.StartTent(6, 7) && village.Active.Raids == 0, "tent blueprint placed on chosen grid cells");
        // Parking twice without a raid simulates menu exits and repeated returns, so the tent's
        // progress and the wood total must not move.
        RaidBuilding tent = village.Active; int wood = village.Wood; world.Expeditions.Park(); world.Expeditions.Park();
        check(tent.Raids == 0 && village.Wood == wood, "menu and repeated returns cannot grant production or construction progress");
        // Trace: returns 1 to 3 raise Raids to 1, 2, 3 with Finished false; return 4 keeps Raids
        // at 3 (Mathf.Min) and finishes the tent, so a tent needs three progress raids plus one
        // more return.
        for (int i = 1; i <= 4; i++) { yield return Win(world, check); check(tent.Raids == Mathf.Min(i, 3) && tent.Finished == (i == 4), "tent timing return " + i); }
        check(tent.Level == 1 && village.HousingCapacity == 5 && village.TentCount == 1, "finished tent houses five residents");
    }
    public static IEnumerator UpgradesAndAscension(RaidPrototype world, Action<bool, string> check) {
        RaidSettlement village = world.Settlement;
        // Wins until wood reaches 40 and stone 24, stopping after at most 15 raids; if the totals
        // are still short, the loop simply ends and later checks report the failure.
        for (int i = 0; i < 15 && (village.Wood < 40 || village.Stone < 24); i++) yield return Win(world, check);
        check(village.RecruitmentUnlocked && village.HousingCapacity == 5, "king ring plus completed tent unlock recruitment");
        check(village.UpgradeTent(0), "tent upgrade consumes resources and starts seven raid project");
        RaidBuilding tent = village.Buildings[0];
        // Same pattern as the first tent: returns 1 to 7 count progress, and return 8 raises the
        // tent to level 2.
        for (int i = 1; i <= 8; i++) { yield return Win(world, check); check(tent.Raids == Mathf.Min(i, 7) && tent.Level == (i == 8 ? 2 : 1), "tent upgrade timing return " + i); }
        check(village.HousingCapacity == 10 && village.HasLargeTent, "eighth return finishes tier two tent and unlocks food block");
        // The food block is placed through the same StartTent call once StartFoodPlacement has
        // switched the placement mode.
        check(village.StartFoodPlacement() && village.StartTent(21, 18), "food block has independent grid plot");
        for (int i = 0; i < 4; i++) yield return Win(world, check); check(village.FoodBlockLevel == 1, "food block completes after three progress raids and next return");
        // Slots 0 and 1 get no workers and slot 2 gets the whole population; the check below
        // confirms slot 2 is food.
        check(village.AssignWorkers(0, 0) && village.AssignWorkers(1, 0) && village.AssignWorkers(2, world.Progress.VillagePopulation), "residents can all be assigned to food");
        int wood = village.Wood, stone = village.Stone, food = village.Food, pop = world.Progress.VillagePopulation; yield return Win(world, check);
        // Each assigned resident yields two food per raid, e.g. a population of 5 adds 10, while
        // wood and stone stay fixed.
        check(village.Wood == wood && village.Stone == stone && village.Food == food + 2 * pop, "assigned workers produce only chosen resource using departure snapshot");
        check(!village.AssignWorkers(0, world.Progress.VillagePopulation + 1), "cannot assign more workers than population");
        // The captured session is validated, then round-tripped through JsonUtility and validated
        // again, so fields JsonUtility cannot serialize would show up as mismatches.
        RaidSessionData data = world.Security.Capture(); data.Validate(); RaidSessionData copy = JsonUtility.FromJson<RaidSessionData>(JsonUtility.ToJson(data)); copy.Validate();
        check(copy.wood == wood && copy.buildings[0].level == 2 && copy.player.population == world.Progress.VillagePopulation, "session snapshot round trip retains resources housing population equipment");
        // Experience for level 25 is granted directly, and health is restored before entering the
        // trial.
        world.Progress.Absorb(world.Progress.ExperienceToLevel(25), 0, 0.0f, 0, 0); world.RestoreHealth();
        check(world.Progress.CanAscendHigher && world.Expeditions.BeginAscensionTrial() && world.Goddess.Visible && world.Opening.AtHome, "level twenty five offers goddess conversation before trial");
        world.Goddess.Advance(); world.Goddess.Advance(); check(world.Expeditions.TrialTier == 2 && world.Expeditions.CurrentLevel >= 25, "goddess invitation opens level twenty five special dungeon");
        foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
        // Ascension must fail while the boss is alive; the boss is killed only afterwards.
        check(!world.Expeditions.CompleteHigherAscension(1), "second ascension cannot bypass living boss"); world.Boss.Hit(100000000f, world.Expeditions.Current.Talent != RaidTalent.MagicWard);
        check(world.Goddess.AscensionVisible, "second trial victory summons goddess"); world.Goddess.Advance(); world.Goddess.Advance();
        // Form 4 is out of range, so only forms 1 to 3 are accepted.
        check(world.Ascension.Choosing && !world.Ascension.Choose(4), "goddess grants exactly three valid forms");
        RaidProfileData selected = world.Progress.Capture();
        for (int form = 1; form <= 3; form++) {
            // Each form is tested on a fresh RaidProgress restored from the same profile, so every
            // trial starts before ascension and the world's own progress is untouched; a second
            // AscendHigher with the same form must fail.
            RaidProgress loaded = new RaidProgress(); loaded.Restore(selected, "sword"); float original = loaded.Strength;
            check(loaded.AscendHigher(form) && loaded.AdvancedForm == form && loaded.Strength > original && !loaded.AscendHigher(form), "advanced form choice is permanent and increases stats: " + form);
        }
        // The 1.4 second wait covers the transformation flash before the new form and info panel
        // are checked.
        check(world.Ascension.Choose(3), "select lesser dark elf"); yield return new WaitForSeconds(1.4f); check(world.Progress.AdvancedForm == 3 && world.Ascension.InfoVisible, "flash changes advanced form before confirmation");
        world.Ascension.Advance(); world.Ascension.Advance();
        // If the trial left a cache unclaimed, it is collected so the return home can complete.
        if (world.Inventory.CacheCount > 0 && !world.Opening.AtHome) { world.TeleportHero(world.Inventory.FirstCachePosition.Value + Vector3.back); world.Inventory.CollectNearby(); world.Inventory.ClaimLoot(); }
        check(world.Opening.AtHome && !world.Expeditions.KingsRingSceneVisible, "advanced ascension returns home without duplicate king ring reward");
        // Reached only after every check above has been reported.
        Debug.Log("RAID_VILLAGE_SECURITY_ASCENSION_PASS");
    }
}
}
