/*
 * Keeps a gear piece's slot and tier in RaidProtectedInt wrappers and derives its display name and
 * stat bonuses from them. Each stat is a per-slot multiplier times the tier.
 */
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidGearItem
    {
        private readonly RaidProtectedInt slotValue = new RaidProtectedInt(0);
        private readonly RaidProtectedInt tierValue = new RaidProtectedInt(0);

        public readonly string Name;
        public RaidGearSlot Slot => (RaidGearSlot)slotValue.Value;
        public int Tier => tierValue.Value;

        public RaidGearItem(RaidGearSlot slot, int tier)
        {
            slotValue.Value = (int)slot;
            // The tier is clamped to 1..100 before it is stored or named, so 0 becomes 1 and 250
            // becomes 100.
            tier = Mathf.Clamp(tier, 1, 100);
            tierValue.Value = tier;
            // Any slot not matched here gets the last name.
            string baseName = slot == RaidGearSlot.Gloves ? "Перчатки" : slot == RaidGearSlot.Boots ? "Ботинки" : slot == RaidGearSlot.Pants ? "Штаны" : slot == RaidGearSlot.Body ? "Куртка" : slot == RaidGearSlot.Ring ? "Кольцо путника" : "Подвеска";
            Name = baseName + " · " + tier;
        }

        /// <summary>
        /// For example, Body at tier 5 gives Strength 4*5 = 20, and slots without a multiplier give
        /// 0.
        /// </summary>
        public int Strength => (Slot == RaidGearSlot.Body ? 4 : Slot == RaidGearSlot.Gloves ? 2 : 0) * Tier;
        public int Dexterity => (Slot == RaidGearSlot.Pants ? 3 : Slot == RaidGearSlot.Boots ? 2 : 0) * Tier;
        /// <summary>
        /// The enum's default value gets the 3x multiplier, and it is checked before Jewelry.
        /// </summary>
        public int Intellect => (Slot == default(RaidGearSlot) ? 3 : Slot == RaidGearSlot.Jewelry ? 2 : 0) * Tier;
        public string Bonuses => "Сила +" + Strength + " · Ловкость +" + Dexterity + " · Интеллект +" + Intellect;
    }
}
