/*
 * Keeps one sealed save of the session and guards its use. Initialize opens and validates the save
 * before applying any of it to the world; any failure marks the session rejected. Save seals a
 * validated snapshot only while CanSaveNow holds, and advances the generation counter after the
 * write. Blocked, caused by a rejected save or by RaidDataGuard.Tampered, forbids saving and shows
 * a full-screen notice whose only action is a restart. ResetForNewStory clears all of this.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Gluttony.Raid
{
    /// <summary>
    /// Sealed checkpoint saves: written only at a peaceful home checkpoint, restored on start, and
    /// a save that fails to open or validate blocks the session behind the security screen.
    /// </summary>
    public sealed class RaidSessionProtection : MonoBehaviour
    {
        const string Purpose = "session";
        RaidPrototype world;
        bool rejected;
        /// <summary>
        /// Counts successful saves: a session restored at generation 7 writes 8, then 9, and a
        /// refused save leaves the count unchanged.
        /// </summary>
        int generation;
        public static string SavePath => Path.Combine(Application.persistentDataPath, "raid-session.sav");
        static string KeyPath => Path.Combine(Application.persistentDataPath, "raid-session.key");
        public bool Blocked => rejected || RaidDataGuard.Tampered;
        public bool Visible => Blocked;
        public bool CanSaveNow => world != null && world.Opening != null && world.Opening.AtHome && (world.Expeditions == null || !world.Expeditions.InRaid)
            && !world.Dead && !world.CinematicVisible && !Blocked;
        public void Initialize(RaidPrototype raid)
        {
            world = raid;
            // With no opening or no save file, nothing is restored and generation stays 0.
            if (world.Opening == null || !File.Exists(SavePath)) return;
            RaidSessionData data;
            try
            {
                // Because create is false, a missing key file throws here and so counts as a
                // rejected save.
                data = JsonUtility.FromJson<RaidSessionData>(Encoding.UTF8.GetString(Vault(false).Open(File.ReadAllBytes(SavePath), Purpose)));
                if (data == null) throw new InvalidDataException("Empty session");
                data.Validate();
            }
            // Nothing of a rejected save is applied; the security screen takes over.
            catch (Exception exception) { rejected = true; Debug.LogWarning("SESSION_REJECTED " + exception.GetType().Name); return; }
            generation = data.generation;
            world.Progress.Restore(data.player, data.weapon);
            world.Opening.Restore(data);
            world.RestoreVitals(data.health, data.mana);
            Debug.Log("SESSION_RESTORED generation=" + generation);
        }
        public RaidSessionData Capture()
        {
            var data = new RaidSessionData { version = 4, generation = generation, heroIntroSeen = world.Cinematics.HeroIntroSeen, player = world.Progress.Capture(),
                health = world.Health, mana = world.Mana, permanentDeath = world.PermanentlyDead };
            world.Opening.Capture(data); world.Inventory.Capture(data); world.Settlement.Capture(data); world.Expeditions.Capture(data);
            return data;
        }
        public void Save()
        {
            if (!CanSaveNow) return;
            // The next generation is set on the snapshot and stored in the field only after the
            // write, so a failed write leaves the counter as it was.
            var data = Capture(); data.generation = generation + 1;
            // Only an InvalidOperationException from Validate is turned into a quiet refusal; any
            // other exception reaches the caller.
            try { data.Validate(); }
            catch (InvalidOperationException exception) { Debug.LogWarning("SESSION_SAVE_REFUSED " + exception.Message); return; }
            RaidVault.WriteAtomic(SavePath, Vault(true).Seal(Encoding.UTF8.GetBytes(JsonUtility.ToJson(data)), Purpose));
            generation = data.generation;
        }
        public void ResetForNewStory()
        {
            // The key file is kept, so later saves reuse the same key.
            if (File.Exists(SavePath)) File.Delete(SavePath);
            RaidDataGuard.Reset(); rejected = false; generation = 0;
        }
        /// <summary>
        /// The key is 32 random bytes kept beside the save and made with the first save; without
        /// it no save can be opened.
        /// </summary>
        static RaidVault Vault(bool create)
        {
            if (!File.Exists(KeyPath))
            {
                if (!create) throw new FileNotFoundException("Session key missing");
                RaidVault.WriteAtomic(KeyPath, RandomNumberGenerator.GetBytes(32));
            }
            return new RaidVault(File.ReadAllBytes(KeyPath));
        }
        void OnGUI()
        {
            if (!Visible) return;
            var oldMatrix = GUI.matrix; var oldDepth = GUI.depth; var oldColor = GUI.color;
            // Depth -1500 puts this screen in front of the HUD at depth 1, since a lower GUI.depth
            // draws on top.
            GUI.depth = -1500; GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f));
            GUI.color = new Color(.04f, .02f, .025f); GUI.DrawTexture(new Rect(0, 0, 1440, 810), Texture2D.whiteTexture); GUI.color = Color.white;
            var title = new GUIStyle(GUI.skin.label) { fontSize = 38, alignment = TextAnchor.MiddleCenter }; var body = new GUIStyle(title) { fontSize = 24, wordWrap = true }; var button = new GUIStyle(GUI.skin.button) { fontSize = 24 };
            GUI.Label(new Rect(220, 200, 1000, 75), "Защита сохранения", title);
            // Tampering found during play gets its own message, but a rejected save takes
            // precedence.
            GUI.Label(new Rect(220, 300, 1000, 140), rejected ? "Сохранение повреждено или изменено, поэтому оно не загружено." : "Данные игры изменены во время сессии, поэтому она остановлена.", body);
            if (GUI.Button(new Rect(540, 490, 360, 70), "Начать заново", button)) world.Restart();
            GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.color = oldColor;
        }
    }
}
