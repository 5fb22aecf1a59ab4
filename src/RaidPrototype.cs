/*
 * Holds the inspector settings, shared state and read-only status flags that the gameplay code and
 * companion components read. The public MoveInput, AttackHeld, DodgeRequested and SkillRequested
 * fields let other code feed input alongside the keyboard. ControlsLocked collects every modal
 * screen into one flag that gates input and damage.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed partial class RaidPrototype : MonoBehaviour
    {
        public Shader SurfaceShader;
        public GameObject SwordModelPrefab;
        public bool OpeningChapter = true;
        /// <summary>
        /// Static, so it is set before the scene loads, and it only takes effect in debug builds.
        /// </summary>
        public static bool ForceRaidTestMode;
        // An expanded map is modal and blocks controls.
        public bool MapExpanded;
        public Vector2 MoveInput;
        public bool AttackHeld;
        public bool DodgeRequested;
        public bool SkillRequested;
        public GameObject HeldSwordModel { get; private set; }
        public string Notice { get; private set; } = "Убивайте врагов: опыт, характеристики и сытость. Предметного дропа нет.";
        float evasionUntil;
        float waveRemaining;
        LineRenderer playerWave;
        CharacterController controller;
        Transform model, sword, heldClub, leftLeg, rightLeg;
        /// <summary>
        /// Countdown timers that Update and Damage lower by elapsed time; a value of zero or below
        /// means inactive or ready.
        /// </summary>
        float attackCooldown, dodgeCooldown, dodgeRemaining, frenzyRemaining, deathRemaining, noticeRemaining, step;
        Vector3 dodgeDirection;
        bool initialized;
        Material bone, steel, dark, cloth, stone, wood, red;
        List<Vector3> frenzyPath;
        float frenzyPathTimer;
        int frenzyPathIndex;
        Transform alternateWeapon;
        public bool IsFarmTerritory = true;
        public readonly RaidProgress Progress = new RaidProgress();
        public RaidOpening Opening { get; private set; }
        public RaidHome Home { get; private set; }
        public RaidExpeditions Expeditions { get; private set; }
        public RaidAbilities Abilities { get; private set; }
        public RaidGoddess Goddess { get; private set; }
        public RaidElfRescue ElfRescue { get; private set; }
        public RaidAscension Ascension { get; private set; }
        public RaidInventory Inventory { get; private set; }
        public RaidSettlement Settlement { get; private set; }
        public RaidSessionProtection Security { get; private set; }
        public RaidCinematics Cinematics { get; private set; }
        public RaidHealingCircles HealingCircles { get; private set; }
        public bool CinematicVisible => Cinematics != null && Cinematics.Visible;
        /// <summary>
        /// Any one visible modal screen locks controls. While it is true, Update ignores input and
        /// Damage ignores incoming hits.
        /// </summary>
        public bool ControlsLocked =>
            CinematicVisible || (Security != null && (Security.Visible || Security.Blocked))
            || MapExpanded || (Settlement != null && Settlement.BlocksControls)
            || (Ascension != null && Ascension.Visible)
            || (Inventory != null && Inventory.BlocksControls)
            || (ElfRescue != null && ElfRescue.Visible)
            || (Goddess != null && Goddess.Visible)
            || (Opening != null && (Opening.ControlsLocked || Opening.WeaponChoiceVisible || Opening.AppraisalVisible))
            || (Expeditions != null && (Expeditions.SelectorVisible
                || Expeditions.KingsRingSceneVisible));
        public Transform Hero { get; private set; }
        public Camera View { get; private set; }
        public readonly List<RaidEnemy> Enemies = new List<RaidEnemy>();
        public bool DodgeUnlocked => Progress.IsGhoul;
        /// <summary>
        /// Fraction of the dodge cooldown already elapsed: 2.3 seconds left gives 0, 1.15 gives .5,
        /// and negative values clamp to 1. Without the ghoul form it always reads 0.
        /// </summary>
        public float DodgeReady => !DodgeUnlocked ? 0f : Mathf.Clamp01(1f - dodgeCooldown / 2.3f);
    }
}
