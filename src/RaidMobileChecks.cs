/*
 * Debug-only device checks, switched on by command-line flags. RaidMobileChecks reads the flags,
 * and each check component installs itself after the scene loads when its flag is present. The
 * components drive the RaidPrototype through scripted steps, log pass or fail, and quit with exit
 * code 0 on success or 2 on failure.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Gluttony.Raid
{
    internal static class RaidMobileChecks
    {
        public static bool Gameplay => !SavedCheckpoint && Flag("openingDeviceTest");
        public static bool Expeditions => Flag("expeditionDeviceTest");
        public static bool SavedCheckpoint => Flag("checkpointDeviceTest");
        public static bool CheckpointRaid => Flag("checkpointRaidTest");
        public static bool Update => Flag("updateDeviceTest");
        /// <summary>
        /// True only in a debug build when the exact argument "-" + name was passed.
        /// </summary>
        private static bool Flag(string name) => Debug.isDebugBuild && Array.IndexOf(Environment.GetCommandLineArgs(), "-" + name) >= 0;
    }
    public sealed class RaidNewRulesVisualChecks : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Uses its own flag, not one from RaidMobileChecks.
            if (!Debug.isDebugBuild || Array.IndexOf(Environment.GetCommandLineArgs(), "-new-rules-visual-check") < 0) return;
            Application.runInBackground = true;
            new GameObject("New rules visual verification").AddComponent<RaidNewRulesVisualChecks>();
        }
        private IEnumerator Capture(string name)
        {
            // Waits for the end of the frame so the screenshot holds a fully rendered frame. The
            // Artifacts folder is resolved from the working directory and must already exist for
            // the write to succeed.
            yield return new WaitForEndOfFrame();
            Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(Path.GetFullPath("Artifacts"), name + ".png"), texture.EncodeToPNG());
            Destroy(texture);
        }
        private IEnumerator Start()
        {
            // Gives the scene a moment to set up the RaidPrototype before it is looked up.
            yield return new WaitForSeconds(0.3f);
            RaidPrototype world = FindFirstObjectByType<RaidPrototype>();
            bool pass = true;
            while (world.Goddess.Visible) world.Goddess.Advance();
            world.Progress.AcquireSkill(RaidTalent.WardenShockwave, 1.75f);
            world.Progress.SelectActive(RaidTalent.WardenShockwave, false);
            pass &= world.Expeditions.OpenSkills();
            yield return Capture("skills-assignment");
            world.Expeditions.Close();
            world.Progress.SelectActive(RaidTalent.WardenShockwave, true);
            pass &= world.Expeditions.Begin(world.Expeditions.Offers[0].Id);
            // Enemies are disabled so they stand still for the screenshots; the first three are
            // then killed with overwhelming hits.
            foreach (RaidEnemy enemy in world.Enemies) enemy.enabled = false;
            for (int i = 0; i < 3; i++) world.Enemies[i].Hit(9999999f, true);
            yield return Capture("absorption-30-percent");
            world.TeleportHero(world.Dungeon.Start + Vector3.up * 0.1f);
            // Damage for 40% of maximum health, taken at the dungeon start so the healing-circle
            // capture has something to show.
            world.Damage(world.Progress.MaxHealth * 0.4f, null, false);
            yield return new WaitForSeconds(0.2f);
            yield return Capture("healing-circle");
            world.Opening.ReturnAfterRaidDeath();
            world.TogglePause();
            yield return Capture("skills-pause-menu");
            Debug.Log(pass ? "NEW_RULES_VISUAL_PASS" : "NEW_RULES_VISUAL_FAIL");
            Application.Quit(pass ? 0 : 2);
        }
    }
    public sealed class RaidExpeditionDeviceChecks : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Like the visual check: only with its debug switch, after the scene loads.
            if (!RaidMobileChecks.Expeditions) return;
            Application.runInBackground = true;
            new GameObject("Expedition verification").AddComponent<RaidExpeditionDeviceChecks>();
        }
        private IEnumerator Start()
        {
            yield return new WaitForSeconds(0.3f);
            RaidPrototype world = FindFirstObjectByType<RaidPrototype>();
            // The checks begin at home past the goddess: a restored home save, or the opening played to its end.
            while (world.CinematicVisible || !world.Opening.AtHome) yield return null;
            while (world.Goddess.Visible) world.Goddess.Advance();
            bool pass = true;
            // Each labelled result is logged separately, and any failure turns the overall result
            // into a failure.
            yield return RaidExpeditionChecks.Run(world, Application.persistentDataPath, (ok, label) => { pass &= ok; Debug.Log((ok ? "RAID_EXPEDITION_PASS " : "RAID_EXPEDITION_FAIL ") + label); });
            Debug.Log(pass ? "RAID_EXPEDITION_ALL_PASS" : "RAID_EXPEDITION_ALL_FAIL");
            Application.Quit(pass ? 0 : 2);
        }
    }
}
