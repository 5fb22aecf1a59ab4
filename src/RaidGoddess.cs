/*
 * Runs the goddess dialogue. Each of the three entry points opens a paged speech and spawns a
 * glowing figure beside the hero, and Advance then walks the pages until the last one and records
 * an outcome. The invitation and ascension flags set by the entry point decide which text
 * CurrentSpeech returns and which result Advance records. The stored callback runs only for
 * ascension dialogues. Both the Return key in Update and the on-screen button in OnGUI call
 * Advance, and Initialize must run first because every path reads world.
 */
using UnityEngine;

namespace Gluttony.Raid
{
    public sealed class RaidGoddess : MonoBehaviour
    {
        public static readonly string[] AscensionSpeech =
        {
            "Какой ты молодец! Я вижу твои достижения и слежу за ними.",
            "Я решила тебя наградить и вознести до гуля."
        };
        public static readonly string[] Speech =
        {
            "О, вижу ты преодолел смерть и вернулся. И даже успел одолеть столь сильного врага.....Ну что-ж похвально...Вижу тебя исходит странная аура.",
            "Постройка, так это проклятие чревоугодия....",
            "Очень жаль.....",
            "Очень жаль тебя, избавиться ты от него не сможешь, иначе ты умрешь навсегда.",
            "Поскольку ты теперь нежить и ты проклят чревоугодием, я на правах богине этого мира, накладываю на тебе ограничение. Одновременно ты можешь использовать не более 5 умений.",
            "Прощай, путник.....Не умри...снова :)"
        };

        /// <summary>
        /// speech reveals the current page gradually and page indexes CurrentSpeech; robe, skin and
        /// glow are kept so Advance can destroy the apparition's materials on close.
        /// </summary>
        private readonly RaidTypewriter speech = new RaidTypewriter(); private RaidPrototype world; private GameObject apparition; private Material robe, skin, glow;
        private int page; private bool ascension, invitation; private System.Action afterAscension;
        public bool HigherTrialInvited { get; private set; }
        public bool AscensionApproved { get; private set; }
        public bool AscensionVisible => Visible && ascension;
        /// <summary>
        /// invitation outranks ascension. A plain ascension shows the one-line choice text once the
        /// hero is already a ghoul and the two AscensionSpeech lines otherwise; with neither flag
        /// set, the six-line Speech is used.
        /// </summary>
        private string[] CurrentSpeech => invitation
            ? new[] { "Ты достиг 25-го уровня. Пройди испытание, и я вознесу тебя. Ты сможешь стать орком, высшим гулем или низшим тёмным эльфом." }
            : ascension
            ? (world.Progress.IsGhoul
                ? new[] { "Я вижу твои достижения. Ты готов к новому вознесению. Выбери, кем ты станешь." }
                : AscensionSpeech)
            : Speech;
        public bool TextComplete => speech.Complete;
        public string VisibleSpeech => speech.VisibleText;
        public bool Visible { get; private set; }
        /// <summary>
        /// True only after world is set, and only until Progress reports the goddess as met.
        /// </summary>
        public bool CampfireBlocked => world != null && !world.Progress.GoddessMet;
        public int Page => page;
        public void Initialize(RaidPrototype raid) { world = raid; }
        public void ResetAscensionApproval() { AscensionApproved = false; }

        public bool InviteHigherTrial(System.Action completed)
        {
            // Refused while another dialogue is showing, away from home, or when Progress forbids
            // a higher ascension; both flags are set, so the single invitation line is shown and
            // closing sets HigherTrialInvited.
            if (Visible || !world.Opening.AtHome || !world.Progress.CanAscendHigher) return false;
            invitation = true; ascension = true; afterAscension = completed; Visible = true; page = 0;
            speech.Begin(CurrentSpeech[0]); CreateApparition(world.Home.transform); return true;
        }

        public void OnHomeArrival()
        {
            // The first-meeting speech is skipped once the goddess has been met or while a
            // dialogue is up; clearing ascension selects the six-line Speech, and closing it calls
            // AcceptDivineLimit.
            if (world.Progress.GoddessMet || Visible) return;
            ascension = false; Visible = true; page = 0;
            speech.Begin(CurrentSpeech[page]); CreateApparition(world.Home.transform);
        }

        public bool BeginAscension(System.Action completed)
        {
            // Needs no open dialogue, an allowed ghoul or higher ascension, an active ascension
            // trial and a boss that exists and is dead; clearing AscensionApproved makes it turn
            // true only once this dialogue is read to the end.
            if (Visible || (!world.Progress.CanAscendGhoul && !world.Progress.CanAscendHigher) ||
                !world.Expeditions.IsAscensionTrial ||
                world.Boss == null || world.Boss.Alive) return false;
            ascension = true; AscensionApproved = false; afterAscension = completed;
            Visible = true; page = 0; speech.Begin(CurrentSpeech[page]);
            CreateApparition(world.transform); return true;
        }

        private void CreateApparition(Transform parent)
        {
            apparition = new GameObject("Богиня мира");
            apparition.transform.SetParent(parent, false);
            // The figure is placed in world space at a fixed offset from the hero, whatever its
            // parent, and it looks along the reverse of that offset's horizontal part, so it faces
            // back toward the hero.
            apparition.transform.position = world.Hero.position + new Vector3(2.4f, .35f, 2f);
            apparition.transform.rotation = Quaternion.LookRotation(new Vector3(-2.4f, 0, -2f));
            robe = new Material(world.SurfaceShader) { name = "Одеяние богини", color = new Color(.76f, .83f, .98f) };
            skin = new Material(world.SurfaceShader) { name = "Лик богини", color = new Color(.96f, .87f, .74f) };
            glow = new Material(world.SurfaceShader) { name = "Божественный свет", color = new Color(1f, .8f, .32f) };
            // The emission color is doubled past 1, so the hair, eyes and halo glow brighter than
            // their base color.
            glow.EnableKeyword("_EMISSION"); glow.SetColor("_EmissionColor", new Color(1f, .65f, .15f) * 2f);
            world.Shape("Одеяние", PrimitiveType.Capsule, apparition.transform, new Vector3(0, 1.1f, 0), new Vector3(.8f, 1.05f, .6f), robe);
            world.Shape("Подол", PrimitiveType.Cylinder, apparition.transform, new Vector3(0, .4f, 0), new Vector3(1.25f, .4f, 1), robe);
            world.Shape("Голова", PrimitiveType.Sphere, apparition.transform, new Vector3(0, 2.35f, 0), new Vector3(.52f, .61f, .5f), skin);
            world.Shape("Волосы", PrimitiveType.Sphere, apparition.transform, new Vector3(0, 2.43f, -.13f), new Vector3(.63f, .7f, .44f), glow);
            for (int side = -1; side <= 1; side += 2)
                world.Shape("Глаз", PrimitiveType.Sphere, apparition.transform, new Vector3(side * .1f, 2.38f, .23f), new Vector3(.045f, .065f, .03f), glow);
            for (int side = -1; side <= 1; side += 2)
            {
                var arm = world.Shape("Рука", PrimitiveType.Capsule, apparition.transform, new Vector3(side * .55f, 1.5f, .12f), new Vector3(.23f, .55f, .25f), robe);
                // The -side factor mirrors the 25 degree tilt about Z, so the two arms lean
                // symmetrically.
                arm.transform.localRotation = Quaternion.Euler(0, 0, -side * 25);
            }
            world.Shape("Нимб", PrimitiveType.Cylinder, apparition.transform, new Vector3(0, 2.92f, 0), new Vector3(.95f, .025f, .95f), glow);
            var light = new GameObject("Сияние богини").AddComponent<Light>();
            light.transform.SetParent(apparition.transform, false); light.transform.localPosition = Vector3.up * 2f;
            light.type = LightType.Point; light.range = 10f; light.intensity = 2f; light.color = new Color(.65f, .76f, 1);
        }

        public void Advance()
        {
            if (!Visible || world.Paused) return;
            // A press while the text is still typing only shows the whole page; a later press
            // moves on.
            if (!speech.Complete) { speech.Reveal(); return; }
            page++;
            if (page < CurrentSpeech.Length) { speech.Begin(CurrentSpeech[page]); return; }
            // Past the last page the dialogue closes and records one result: invitation sets
            // HigherTrialInvited, ascension sets AscensionApproved, and the first meeting calls
            // AcceptDivineLimit.
            Visible = false;
            if (invitation) HigherTrialInvited = true;
            else if (ascension) AscensionApproved = true;
            else world.Progress.AcceptDivineLimit();
            // The camera returns to a fixed view 28 up and 21 behind the hero, at 53 degrees pitch
            // and a 55 degree field of view.
            world.View.fieldOfView = 55; world.View.transform.rotation = Quaternion.Euler(53, 0, 0);
            world.View.transform.position = world.Hero.position + new Vector3(0, 28, -21);
            if (apparition != null) Destroy(apparition);
            if (robe != null) Destroy(robe);
            if (skin != null) Destroy(skin);
            if (glow != null) Destroy(glow);
            // The callback is copied and cleared, and invitation reset, before the callback runs,
            // so a callback that opens a new dialogue keeps its own state; ascension stays set
            // until the next entry point overwrites it.
            var ascensionCompleted = afterAscension; afterAscension = null; var finishedAscension = ascension;
            invitation = false;
            if (finishedAscension)
            {
                ascensionCompleted?.Invoke();
            }
        }

        private void Update()
        {
            if (!Visible || world.Paused) return;
            if (apparition != null)
                apparition.transform.position = world.Hero.position + new Vector3(2.4f, .35f + Mathf.Sin(Time.time * 1.5f) * .08f, 2f);
            if (Input.GetKeyDown(KeyCode.Return)) Advance();
        }

        private void OnGUI()
        {
            if (world != null && world.CinematicVisible) return;
            if (world != null && world.Security != null && world.Security.Visible)
                return;
            if (!Visible || world.Paused) return;
            // The layout is written for a 1440×810 canvas and scaled to the screen, so at
            // 1920×1080 every coordinate grows by 4/3; the previous matrix is restored at the end.
            var oldMatrix = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1));
            GUI.color = new Color(.025f, .035f, .07f, .97f); GUI.DrawTexture(new Rect(145, 480, 1150, 290), Texture2D.whiteTexture);
            GUI.color = Color.white;
            var style = new GUIStyle(GUI.skin.label) { fontSize = 25, wordWrap = true };
            style.normal.textColor = new Color(.93f, .91f, .85f);
            GUI.Label(new Rect(180, 505, 1080, 175), speech.VisibleText, style);
            var button = new GUIStyle(GUI.skin.button) { fontSize = 23 };
            // The button label switches on the last page, and clicking it calls the same Advance
            // as the Return key.
            if (GUI.Button(new Rect(970, 693, 285, 55), page == CurrentSpeech.Length - 1 ? "Закрыть" : "Далее", button)) Advance();
            GUI.matrix = oldMatrix;
        }
    }
}
