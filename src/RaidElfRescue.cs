/*
 * Builds an iron cage holding a captive figure beside the dungeon's boss room during a raid once
 * progress reaches level 7, then runs the victory dialogue that frees it. BeginVictory opens the
 * door and starts typing the Thanks line. Advance, fired by Enter or the on-screen button, first
 * reveals the rest of the text, then recruits the figure, moves it to the home campfire, resets
 * the camera tilt and passes control to FinishRaidVictory. ClearRaid tears the cage down, while
 * RestoreResident rebuilds a simpler figure when progress already records the rescue. Initialize
 * must supply the raid before the first Update, which reads it without a null check.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid
{
    /// <summary>Ending rescue and the finder's return to the established settlement.</summary>
    public sealed class RaidElfRescue : MonoBehaviour
    {
        public const string Thanks = "Спасибо, что освободил меня! Я пойду с тобой. В твоём поселении я смогу начать новую жизнь.";
        /// <summary>
        /// BeginVictory stores trial and victoryMessage only so Advance can pass them unchanged to
        /// FinishRaidVictory.
        /// </summary>
        RaidPrototype world; GameObject cage, elf; Transform door; bool trial; string victoryMessage;
        /// <summary>
        /// Every material created through Mat is tracked here so ClearRaid or OnDestroy can destroy
        /// it; after a rescue they are kept because the relocated figure still uses them.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        readonly RaidTypewriter speech = new RaidTypewriter();
        public bool Visible { get; private set; }
        public bool CagePresent { get { return cage != null; } }
        public bool DoorOpen { get; private set; }
        /// <summary>
        /// Needs both the progress flag and a live figure object, so it stays false after a rescue
        /// until RestoreResident or Advance has produced the object.
        /// </summary>
        public bool ResidentPresent { get { return world.Progress.ElfRescued && elf != null; } }
        public string VisibleSpeech { get { return speech.VisibleText; } }
        public void Initialize(RaidPrototype raid) { world = raid; }
        Material Mat(string name, Color color) { Material m = new Material(world.SurfaceShader) { name = name, color = color }; materials.Add(m); return m; }
        public void EnsureCage()
        {
            // Allows at most one cage, and only before the rescue, from level 7 on, while an
            // expedition is in a raid; Update calls this every unpaused frame, so the cage appears
            // as soon as all of these hold.
            if (cage != null || world.Progress.ElfRescued || world.Progress.Level < 7 || world.Expeditions == null || !world.Expeditions.InRaid) return;
            cage = new GameObject("Клетка пленного эльфа"); cage.transform.SetParent(world.transform, false); cage.transform.position = world.Dungeon.BossRoomCenter + new Vector3(5f, 0f, 1f);
            Material iron = Mat("Железо клетки", new Color(.20f, .22f, .23f)), skin = Mat("Кожа эльфа", new Color(.85f, .73f, .57f)), gear = Mat("Одежда эльфа", new Color(.18f, .38f, .23f)), hair = Mat("Волосы эльфа", new Color(.66f, .48f, .23f));
            world.Shape("Основание", PrimitiveType.Cube, cage.transform, new Vector3(0f, .05f, 0f), new Vector3(3f, .10f, 3f), iron, false);
            // s = -1 and 1 give the side walls at x = ±1.4; k = 0..6 places seven bars 2.8/6 ≈
            // 0.467 apart, from -1.4 to 1.4. The back wall at z = 1.4 is built only on the s = 1
            // pass, so it gets seven bars rather than fourteen.
            for (int s = -1; s <= 1; s += 2) for (int k = 0; k < 7; k++) { float x = -1.4f + k * (2.8f / 6f); world.Shape("Прутья", PrimitiveType.Cube, cage.transform, new Vector3(s * 1.4f, 1.5f, x), new Vector3(.07f, 3f, .07f), iron); if (s == 1) world.Shape("Задняя решётка", PrimitiveType.Cube, cage.transform, new Vector3(x, 1.5f, 1.4f), new Vector3(.07f, 3f, .07f), iron); }
            for (int z = -1; z <= 1; z += 2) { world.Shape("Верхняя рама", PrimitiveType.Cube, cage.transform, new Vector3(z * 1.4f, 3f, 0f), new Vector3(.10f, .10f, 3f), iron, false); world.Shape("Верхняя рама", PrimitiveType.Cube, cage.transform, new Vector3(0f, 3f, z * 1.4f), new Vector3(3f, .10f, .10f), iron, false); }
            // The door pivot sits at the front-left corner and its bars run along +x from there,
            // so rotating the pivot swings the whole front wall like a hinge.
            door = new GameObject("Дверь клетки").transform; door.SetParent(cage.transform, false); door.localPosition = new Vector3(-1.4f, 0f, -1.4f);
            for (int k = 0; k < 7; k++) world.Shape("Прут двери", PrimitiveType.Cube, door, new Vector3(k * (2.8f / 6f), 1.5f, 0f), new Vector3(.07f, 3f, .07f), iron);
            elf = new GameObject("Эльф — первый житель"); elf.transform.SetParent(cage.transform, false);
            world.Shape("Тело", PrimitiveType.Capsule, elf.transform, new Vector3(0f, 1.1f, 0f), new Vector3(.55f, .65f, .36f), gear, false);
            world.Shape("Голова", PrimitiveType.Sphere, elf.transform, new Vector3(0f, 1.9f, 0f), new Vector3(.40f, .5f, .38f), skin, false);
            world.Shape("Волосы", PrimitiveType.Sphere, elf.transform, new Vector3(0f, 2.04f, .08f), new Vector3(.43f, .35f, .38f), hair, false);
            for (int s=-1;s<=1;s+=2) { GameObject ear = world.Shape("Острое ухо", PrimitiveType.Cube, elf.transform, new Vector3(s*.27f,1.96f,0), new Vector3(.28f,.10f,.09f), skin, false); ear.transform.localRotation = Quaternion.Euler(0, 0, s*25); world.Shape("Рука", PrimitiveType.Capsule, elf.transform, new Vector3(s*.37f,1.2f,0), new Vector3(.15f,.42f,.16f), gear, false); world.Shape("Нога", PrimitiveType.Capsule, elf.transform, new Vector3(s*.15f,.4f,0), new Vector3(.18f,.43f,.20f), gear, false); }
        }
        public void RestoreResident()
        {
            if (!world.Progress.ElfRescued || elf != null) return;
            // Uses the same campfire offset as Advance, so a restored resident stands where the
            // rescued one was placed.
            elf = new GameObject("Эльф — первый житель"); elf.transform.SetParent(world.Home.transform, false); elf.transform.position = world.Home.Campfire + new Vector3(3f, 0f, 1.5f);
            Material gear = Mat("Одежда эльфа", new Color(.18f, .38f, .23f)), skin = Mat("Кожа эльфа", new Color(.85f, .73f, .57f));
            world.Shape("Тело", PrimitiveType.Capsule, elf.transform, new Vector3(0f, 1.1f, 0f), new Vector3(.55f, .65f, .36f), gear, false); world.Shape("Голова", PrimitiveType.Sphere, elf.transform, new Vector3(0f, 1.9f, 0f), new Vector3(.40f, .5f, .38f), skin, false); for (int s=-1;s<=1;s+=2) { world.Shape("Острое ухо", PrimitiveType.Cube, elf.transform, new Vector3(s*.27f,1.96f,0), new Vector3(.28f,.10f,.09f), skin, false); world.Shape("Нога", PrimitiveType.Capsule, elf.transform, new Vector3(s*.15f,.4f,0), new Vector3(.18f,.43f,.20f), gear, false); }
        }
        public bool BeginVictory(bool ascension, string message)
        {
            // Returns false and shows nothing when EnsureCage's conditions fail or the rescue has
            // already happened.
            EnsureCage(); if (cage == null || world.Progress.ElfRescued) return false;
            trial = ascension; victoryMessage = message; Visible = true; DoorOpen = true;
            speech.Begin(Thanks); return true;
        }
        public void Advance()
        {
            if (!Visible || world.Paused) return;
            // While text is still typing, a press only reveals it in full; the next press
            // completes the rescue.
            if (!speech.Complete) { speech.Reveal(); return; }
            // SetParent keeps the world pose, so the figure survives the cage's later destruction;
            // its position is then overwritten and it is turned 180 degrees about y.
            world.Progress.RecruitElf(); Visible = false; elf.transform.SetParent(world.Home.transform, true); elf.transform.position = world.Home.Campfire + new Vector3(3f, 0f, 1.5f); elf.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            world.View.transform.rotation = Quaternion.Euler(53f, 0f, 0f);
            world.Opening.FinishRaidVictory(trial, victoryMessage);
        }
        public void ClearRaid()
        {
            Visible = false; DoorOpen = false;
            // Destroying the cage also destroys the door and, if it is not rescued, the figure;
            // clearing door stops the swing in Update.
            if (cage != null) Destroy(cage); cage = null; door = null;
            if (!world.Progress.ElfRescued) { elf = null; foreach (Material m in materials) if (m != null) Destroy(m); materials.Clear(); }
        }
        void Update()
        {
            // Slerp with t = deltaTime × 5 covers a fixed share of the remaining angle each frame,
            // about 8% at 60 fps, easing toward -110 degrees. The door freezes while paused.
            if (world.Paused) return; EnsureCage(); if (DoorOpen && door != null) door.localRotation = Quaternion.Slerp(door.localRotation, Quaternion.Euler(0, -110f, 0), Time.deltaTime * 5f);
            if (Visible && Input.GetKeyDown(KeyCode.Return)) Advance();
        }
        void OnGUI()
        {
            if (world != null && world.CinematicVisible) return;
            if (world != null && world.Security != null && world.Security.Visible) return;
            if (!Visible || world.Paused) return;
            // Layout is authored for 1440×810 and scaled per axis; at 1920×1080 both factors are
            // about 1.333. The old matrix is restored at the end.
            Matrix4x4 old = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f));
            GUI.color = new Color(.025f, .045f, .035f, .97f); GUI.DrawTexture(new Rect(145, 480, 1150, 290), Texture2D.whiteTexture); GUI.color = Color.white;
            GUIStyle textStyle = new GUIStyle(GUI.skin.label) { fontSize = 25, wordWrap = true }; textStyle.normal.textColor = new Color(.93f, .91f, .85f);
            GUI.Label(new Rect(180f, 505f, 1080f, 175f), speech.VisibleText, textStyle);
            // The label changes once the text is complete, but the button always calls the same
            // Advance as the Enter key.
            if (GUI.Button(new Rect(970f, 693f, 285f, 55f), speech.Complete ? "В поселение" : "Далее", new GUIStyle(GUI.skin.button){ fontSize=23 })) Advance();
            GUI.matrix = old;
        }
        /// <summary>
        /// Also frees the materials of a rescued resident, which ClearRaid keeps.
        /// </summary>
        void OnDestroy() { foreach (Material m in materials) if (m != null) Destroy(m); }
    }
}
