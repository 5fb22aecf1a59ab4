using System; using UnityEngine;
namespace Gluttony.Raid { public enum RaidMapMode { Hidden, Mini, Full } public enum RaidDifficulty { Easy, Medium, Hard, Unbearable } public enum RaidTalent { StoneSkin, Regrowth, Haste, Precision, LifeSteal, MagicWard, ManaSpring, BloodFury, GiantForce, WardenShockwave, AttackPoison } public enum RaidGearSlot { Ring, Body, Pants, Boots, Gloves, Jewelry } }
