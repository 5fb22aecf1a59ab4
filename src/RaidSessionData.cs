/*
 * Serializable save data for a raid session: character profile, village buildings, gear and the
 * last raid baseline. Validate checks the whole record in a fixed order and throws
 * InvalidOperationException at the first failing group. The order matters because earlier checks
 * guard later dereferences, such as player before its fields, array lengths before indexing, and
 * items before equipment lookups.
 */
using System;

namespace Gluttony.Raid
{
    /// <summary>
    /// The five per-skill arrays are indexed by RaidTalent, and Validate requires each to be
    /// exactly RaidSkills.Count long.
    /// </summary>
    [Serializable] public sealed class RaidProfileData{public int level,xp,kills,strength,dexterity,intellect,absorbedDexterity,absorbedIntellect,trainedStrength,baseDamage,levelLimit,population,advancedForm;public int fractionalStats,strengthHundredths,dexterityHundredths,intellectHundredths,swordStage;public float satiety,maxSatiety;public bool gluttony,appraisal,ghoul,elf,kingsRing,goddess,satietyActive,poisonSelected;public float[] skillPowers,chances;public int[] wins,bossKills;public bool[] selected;}
    /// <summary>
    /// Validate allows kind 0 or 1 only; x and z are the footprint's lowest corner on the
    /// settlement grid.
    /// </summary>
    [Serializable] public sealed class RaidBuildingData{public int x,z,raids,kind,level;public bool reserved,finished,upgrading;}
    /// <summary>
    /// Validate requires slot 0–5, matching the six equipped positions, and tier 1–100.
    /// </summary>
    [Serializable] public sealed class RaidGearData{public int slot,tier;}
    [Serializable] public sealed class RaidSessionData
    {
        /// <summary>
        /// Validate accepts versions 1–4; the version-3 and version-4 rules apply only at or above
        /// those numbers.
        /// </summary>
        public int version=4,generation;public bool heroIntroSeen;public RaidProfileData player;
        public int storyStage; public string weapon; public bool club,inscription,bossRevealed,bossEntered,permanentDeath;
        /// <summary>
        /// -1 is the only negative lastLocation accepted, and processedRaid may never exceed
        /// raidSequence.
        /// </summary>
        public int lastLocation=-1,lastRank=1,lastWaveRank=1,lastAttackRank=1; public float lastStatMultiplier=1f; public float health,mana; public int wood,stone,food,completedRaids,raidSequence,processedRaid,offerCycle;
        public int woodWorkers,stoneWorkers,foodWorkers;
        public int[] offerRanks,waveRanks,attackRanks;
        public int lastDungeonLevel;public float lastBossHealth,lastBossDamage;
        /// <summary>
        /// Each equipped position holds -1 or an index into items whose slot equals that position.
        /// </summary>
        public RaidBuildingData[] buildings;public RaidGearData[] items;public int[] equipped;
        public void Validate(){
            if(version<1||version>4||generation<0||player==null||player.level<1||player.xp<0||player.kills<0||player.strength<0||player.dexterity<0||player.intellect<0||player.absorbedDexterity<0||player.absorbedIntellect<0||player.trainedStrength<0||player.baseDamage<0||player.levelLimit<1||wood<0||stone<0||completedRaids<0||raidSequence<0||processedRaid<0||processedRaid>raidSequence||offerCycle<0)throw new InvalidOperationException("Invalid progression");
            if(version>=4&&(player.fractionalStats!=1||player.strengthHundredths<0||player.dexterityHundredths<0||player.intellectHundredths<0||player.swordStage<1||player.swordStage>10))throw new InvalidOperationException("Invalid fractional absorption");
            if(version>=3&&(!player.appraisal||storyStage!=(int)OpeningStage.Peaceful)) throw new InvalidOperationException("Save outside peaceful zone");
            // XP must stay below the threshold for its level, and at the level cap it must be
            // zero, so level 5 with limit 5 requires xp 0.
            if(player.level>player.levelLimit||player.xp>=RaidProgress.ExperienceRequiredAt(player.level)||player.level==player.levelLimit&&player.xp!=0||lastLocation<-1||lastLocation>=RaidLocation.All.Length||lastDungeonLevel<0||lastRank<1||lastWaveRank<1||lastAttackRank<1||float.IsNaN(lastBossHealth)||float.IsNaN(lastBossDamage)||float.IsInfinity(lastBossHealth)||float.IsInfinity(lastBossDamage)||lastBossHealth<0f||lastBossDamage<0f||lastStatMultiplier<1f||float.IsNaN(lastStatMultiplier)||float.IsInfinity(lastStatMultiplier))throw new InvalidOperationException("Invalid progression baseline");
            // Unlocks form a chain: ghoul needs appraisal, gluttony, goddess and level 10;
            // kingsRing needs ghoul; elf means population of at least 1, otherwise 0; advancedForm
            // 1–3 needs ghoul and level 25.
            if(player.ghoul&&(!player.appraisal||!player.gluttony||!player.goddess||player.level<10)||player.elf&&!player.appraisal||player.kingsRing&&!player.ghoul||player.population<0||(player.elf?player.population<1:player.population!=0)||player.advancedForm<0||player.advancedForm>3||player.advancedForm>0&&(!player.ghoul||player.level<25))throw new InvalidOperationException("Invalid unlocks");
            // The sum is taken as long so three large worker counts cannot overflow int before the
            // comparison.
            if(food<0||woodWorkers<0||stoneWorkers<0||foodWorkers<0||(long)woodWorkers+stoneWorkers+foodWorkers>player.population)throw new InvalidOperationException("Invalid work allocation");
            foreach(int[] offers in new[]{offerRanks,waveRanks,attackRanks}){if(offers==null||offers.Length!=3)throw new InvalidOperationException("Invalid offers");foreach(int rank in offers)if(rank<1||rank>100000)throw new InvalidOperationException("Invalid boss power");}
            if(float.IsNaN(player.satiety)||float.IsInfinity(player.satiety)||float.IsNaN(player.maxSatiety)||float.IsInfinity(player.maxSatiety)||player.maxSatiety<100f||player.satiety<0f||player.satiety>player.maxSatiety||health<0f||float.IsNaN(health)||float.IsInfinity(health)||mana<0f||mana>100f||float.IsNaN(mana))throw new InvalidOperationException("Invalid character resources");
            // Fixing all five lengths here is what makes indexing up to RaidSkills.Count in the
            // loop below valid.
            if(player.skillPowers==null||player.skillPowers.Length!=RaidSkills.Count||player.chances==null||player.chances.Length!=RaidSkills.Count||player.wins==null||player.wins.Length!=RaidSkills.Count||player.bossKills==null||player.bossKills.Length!=RaidSkills.Count||player.selected==null||player.selected.Length!=RaidSkills.Count)throw new InvalidOperationException("Invalid skills");
            int selectedCount=0;
            for(int i=0;i<RaidSkills.Count;i++){
                if(float.IsNaN(player.skillPowers[i])||float.IsInfinity(player.skillPowers[i])||player.skillPowers[i]<0f||float.IsNaN(player.chances[i])||player.chances[i]<0f||player.chances[i]>1f||player.wins[i]<0||player.bossKills[i]<0)throw new InvalidOperationException("Invalid skill power");
                // A selected slot must be an active talent with positive power; the count is
                // checked against ActiveLimit afterwards.
                if(player.selected[i]){if(!RaidSkills.IsActive((RaidTalent)i)||player.skillPowers[i]<=0f)throw new InvalidOperationException("Invalid loadout");selectedCount++;}
            }
            // A null or empty weapon is accepted; any other name must be found by
            // RaidWeaponInfo.Find.
            if(selectedCount>RaidSkills.ActiveLimit||player.poisonSelected&&player.skillPowers[(int)RaidTalent.AttackPoison]<=0f||storyStage<0||storyStage>(int)OpeningStage.Peaceful||(!string.IsNullOrEmpty(weapon)&&RaidWeaponInfo.Find(weapon)==null))throw new InvalidOperationException("Invalid story or loadout");
            if(buildings==null||buildings.Length>195||items==null||items.Length>10000||equipped==null||equipped.Length!=6)throw new InvalidOperationException("Invalid inventory or village");
            // Items exist only for a ghoul and buildings only for an elf.
            if(!player.ghoul&&items.Length!=0||!player.elf&&buildings.Length!=0)throw new InvalidOperationException("Locked content present");
            foreach(var item in items)if(item==null||item.slot<0||item.slot>=6||item.tier<1||item.tier>100)throw new InvalidOperationException("Invalid item");
            // For example, equipped[2]=4 requires items.Length>4 and items[4].slot==2.
            for(int i=0;i<6;i++)if(equipped[i]<-1||equipped[i]>=items.Length||equipped[i]>=0&&items[equipped[i]].slot!=i)throw new InvalidOperationException("Invalid equipment owner");
            int expected=0, construction=0;
            for(int i=0;i<buildings.Length;i++){
                var b=buildings[i]; if(b==null) throw new InvalidOperationException("Null building");
                // A kind-0 building becomes 3×3 once it reaches level 2 or is upgrading, and its
                // raid limit rises from 3 to 7.
                int size=b.kind==0&&(b.level>=2||b.upgrading)?3:2;
                int limit=b.kind==0&&(b.upgrading||b.level>=2)?7:3;
                // Kind 0 stops at level 2, only a level-1 kind 0 may be upgrading, and a finished
                // building must be reserved and at least level 1.
                if(b.kind<0||b.kind>1||b.level<0||b.level>100||b.kind==0&&b.level>2||b.x<0||b.z<0||b.x+size>RaidSettlement.Columns||b.z+size>RaidSettlement.Rows||b.raids<0||b.raids>limit||b.finished&&(!b.reserved||b.level<1)||b.upgrading&&(b.kind!=0||b.level!=1))throw new InvalidOperationException("Invalid building");
                if(!b.finished)construction++;
                // Each kind-0 building adds to the population allowance, so two level-1 buildings
                // and one level-2 building allow 20.
                if(b.kind==0&&b.level>0)expected+=b.level==1?5:10;
                // Each building is tested only against earlier ones, so every pair is checked
                // once; edges that only touch, such as o.x==b.x+size, do not count as overlap.
                for(int j=0;j<i;j++){var o=buildings[j];int oSize=o.kind==0&&(o.level>=2||o.upgrading)?3:2;if(o.x<b.x+size&&o.x+oSize>b.x&&o.z<b.z+size&&o.z+oSize>b.z)throw new InvalidOperationException("Overlapping buildings");}
            }
            // At most one building may be unfinished, and with no housing the population cap is
            // still 1.
            if(construction>1||player.population>UnityEngine.Mathf.Max(1,expected))throw new InvalidOperationException("Invalid village population");
        }
    }
}
