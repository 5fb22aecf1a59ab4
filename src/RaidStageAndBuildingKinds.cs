/*
 * Stages of the opening sequence and the two kinds of village building.
 */
using System; using UnityEngine;
namespace Gluttony.Raid {
public enum OpeningStage { Awakening, FirstHunt, BossRevealed, Falling, Armory, SwordChosen, Empowered, VictoryFarm, Peaceful }
public enum RaidBuildingKind { Tent, FoodBlock }
}
