/*
 * Draws the raid HUD from state read off World in each OnGUI pass, and turns button presses back
 * into World input. Arrow pads and the attack button write MoveInput or AttackHeld and start a
 * short unscaled timer. Update releases that input when the timer runs out, and OnDisable releases
 * it at once, so a tap acts as a brief key hold. The map mode is shared with World through
 * MapExpanded, and the floor runs the map draws are cached until InvalidateMap is called or the
 * dungeon changes. After the status block, a frame shows only one of game over, pause, full map or
 * normal controls, in that order of precedence.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gluttony.Raid
{
    /// <summary>
    /// Heads-up display on the 1440×810 canvas: vitals, notice, objective, reward feed, combat
    /// marks, boss bar, dungeon map, touch controls, pause menu and game-over panel. Hidden during
    /// cinematics and the security screen.
    /// </summary>
    public sealed class RaidHud : MonoBehaviour
    {
        // A tap on an arrow or «Удар» counts as holding it for this long (unscaled seconds).
        const float Hold = .35f;
        /// <summary>
        /// Must be set before anything happens: Update, OnDisable and OnGUI all return early while
        /// it is null.
        /// </summary>
        public RaidPrototype World;
        /// <summary>
        /// Adding and reading both pass Time.unscaledTime, so any ageing the feed does runs on real
        /// time, whatever Time.timeScale is.
        /// </summary>
        public readonly RaidRewardFeed Rewards = new RaidRewardFeed();
        /// <summary>
        /// Starts Hidden. Change it only through SetMapMode, so World.MapExpanded stays in step.
        /// </summary>
        RaidMapMode mapMode = RaidMapMode.Hidden;
        /// <summary>
        /// The dungeon the cached runs were built from; a different World.Dungeon makes DrawMap
        /// rebuild them.
        /// </summary>
        RaidDungeonLayout mapDungeon;
        // Visible floor cells merged into horizontal runs; null until the next draw rebuilds it.
        List<(int x, int z, int length)> mapRuns;
        /// <summary>
        /// Created on the first shown OnGUI call; label being null means none exist yet.
        /// </summary>
        GUIStyle label, center, small, reward, heading, button;
        /// <summary>
        /// heldMove remembers the direction this HUD wrote, so ReleaseMove can check whether
        /// MoveInput still holds it; moveUntil and attackUntil are unscaled deadlines checked in
        /// Update.
        /// </summary>
        Vector2 heldMove; float moveUntil, attackUntil; bool holdingMove, holdingAttack;

        /// <summary>
        /// Builds one feed line; experience 40, strength 2, dexterity -1 and intellect 0 give "+40
        /// опыт · +2 сила · -1 ловкость · +0 интеллект".
        /// </summary>
        public void ShowReward(float strength, float dexterity, float intellect, int experience)
        {
            Rewards.Add("+" + experience + " опыт · " + Signed(strength) + " сила · " + Signed(dexterity) + " ловкость · "
                + Signed(intellect) + " интеллект", Time.unscaledTime);
        }
        /// <summary>
        /// Zero and positive values get a "+", and negatives keep the minus sign ToString gives
        /// them; "0.##" drops trailing zeros, so 3.0 prints as 3.
        /// </summary>
        static string Signed(float value) => (value < 0 ? "" : "+") + value.ToString("0.##");

        /// <summary>
        /// Full is modal: MapExpanded is true exactly while the full map is open.
        /// </summary>
        public void SetMapMode(RaidMapMode mode) { mapMode = mode; if (World != null) World.MapExpanded = mode == RaidMapMode.Full; }
        /// <summary>
        /// Showing forces the full map. Hiding only leaves Full, so a mini map the player opened
        /// stays open when show is false.
        /// </summary>
        public void ShowDungeonMap(bool show)
        {
            if (show) SetMapMode(RaidMapMode.Full);
            else if (mapMode == RaidMapMode.Full) SetMapMode(RaidMapMode.Hidden);
        }
        /// <summary>
        /// Call this whenever World.Opening.MapVisible would answer differently; DrawMap rebuilds
        /// the runs on its next call.
        /// </summary>
        public void InvalidateMap() => mapRuns = null;

        void Update()
        {
            if (World == null) return;
            // Deadlines use unscaled time, so a tapped pad is still released on time even when
            // Time.timeScale is zero.
            if (holdingMove && Time.unscaledTime >= moveUntil) ReleaseMove();
            if (holdingAttack && Time.unscaledTime >= attackUntil) ReleaseAttack();
        }
        /// <summary>
        /// Releases anything still held, so input from a tap does not stay stuck on World once
        /// Update stops running.
        /// </summary>
        void OnDisable() { if (World == null) return; if (holdingMove) ReleaseMove(); if (holdingAttack) ReleaseAttack(); }
        // Only input the HUD itself set is cleared; a direction someone else wrote since is kept.
        void ReleaseMove() { holdingMove = false; if (World.MoveInput.x == heldMove.x && World.MoveInput.y == heldMove.y) World.MoveInput = Vector2.zero; }
        /// <summary>
        /// Unlike a move, the attack flag is cleared without checking who set it.
        /// </summary>
        void ReleaseAttack() { holdingAttack = false; World.AttackHeld = false; }

        void OnGUI()
        {
            // Nothing is drawn here, not even the status block, during a cinematic or while the
            // security screen is up; input that is already held still expires through Update.
            if (World == null || World.CinematicVisible || (World.Security != null && World.Security.Visible)) return;
            // Styles are built lazily because GUI.skin can only be read inside OnGUI.
            if (label == null)
            {
                label = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
                label.normal.textColor = new Color(.93f, .91f, .82f);
                center = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter };
                small = new GUIStyle(center) { fontSize = 15, wordWrap = false };
                reward = new GUIStyle(small) { fontSize = 19, fontStyle = FontStyle.Bold };
                reward.normal.textColor = new Color(.98f, .84f, .42f);
                heading = new GUIStyle(center) { fontSize = 30, fontStyle = FontStyle.Bold };
                heading.normal.textColor = new Color(1f, .82f, .49f);
                button = new GUIStyle(GUI.skin.button) { fontSize = 21, wordWrap = true };
            }
            // Laid out on a 1440×810 canvas; matrix, colour and depth are restored at the end.
            // Depth 1 keeps the HUD under the other screens.
            var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldDepth = GUI.depth;
            // The scale maps the fixed canvas onto the screen; at 1920×1080 each canvas unit is
            // 1.333 pixels both ways, while 1440×900 stretches only vertically, by 1.111.
            GUI.depth = 1; GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1440f, Screen.height / 810f, 1f)); GUI.color = Color.white;
            DrawStatus();
            // Game over takes precedence over pause, and pause over the full map; in all three no
            // touch controls are drawn, so no new pad or attack input can start.
            if (World.PermanentlyDead) DrawGameOver();
            else if (World.Paused) DrawPause();
            else if (mapMode == RaidMapMode.Full)
            {
                Fill(0, 0, 1440, 810, new Color(.01f, .015f, .02f, .8f));
                // The full map keeps only the map button, which is how the player leaves it.
                DrawMap(354, 110, 12); MapButton();
            }
            else
            {
                // The mini map sits at the top right at 3 units per cell, against 12 for the full
                // map.
                if (mapMode == RaidMapMode.Mini) DrawMap(1090, 20, 3);
                // ControlsLocked hides the pads and the menu buttons, including the map button,
                // but a mini map that is already open stays drawn.
                if (!World.ControlsLocked) { DrawControls(); DrawMenuButtons(); }
            }
            GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth;
        }

        void DrawStatus()
        {
            var p = World.Progress;
            GUI.Label(new Rect(24, 10, 330, 32), "Уровень " + p.Level, label);
            // Fraction guards a zero maximum and Bar clamps the value; for example, 45 of 60
            // health fills 247.5 of the 330 units.
            Bar(24, 46, 330, 24, Fraction(World.Health, p.MaxHealth), new Color(.72f, .14f, .13f), "Здоровье " + World.Health.ToString("0") + " / " + p.MaxHealth.ToString("0"));
            Bar(24, 74, 330, 24, Fraction(World.Mana, p.MaxMana), new Color(.2f, .38f, .85f), "Мана " + World.Mana.ToString("0") + " / " + p.MaxMana.ToString("0"));
            Bar(24, 102, 330, 18, Fraction(p.Experience, p.RequiredExperience), new Color(.8f, .64f, .2f), "Опыт " + p.Experience + " / " + p.RequiredExperience);
            // The satiety bar appears only while SatietyActive; everything else keeps its fixed
            // position either way.
            if (p.SatietyActive)
                Bar(24, 124, 330, 18, Fraction(p.Satiety, p.MaxSatiety), new Color(.42f, .66f, .28f), "Сытость " + p.Satiety.ToString("0") + " / " + p.MaxSatiety.ToString("0"));
            if (World.Opening != null) GUI.Label(new Rect(24, 340, 400, 90), World.Opening.Objective, label);
            GUI.Label(new Rect(370, 72, 700, 60), World.Notice, center);
            var feed = Rewards.Messages(Time.unscaledTime);
            // Feed lines stack 28 units apart from y 136, one for each message Messages returns at
            // the current time.
            for (int i = 0; i < feed.Length; i++) GUI.Label(new Rect(370, 136 + i * 28, 700, 26), feed[i].Text, reward);
            // The boss bar shows only while the boss is alive and Dungeon.IsBossRoom places the
            // hero in its room.
            if (World.Boss != null && World.Boss.Alive && World.Dungeon.IsBossRoom(World.Hero.position))
            {
                GUI.Label(new Rect(470, 222, 500, 32), World.Boss.DisplayName, center);
                Bar(470, 256, 500, 16, World.Boss.HealthFraction, new Color(.7f, .1f, .12f), null);
            }
            // Marks stack down from y 290; with evasion and a critical hit both showing, the
            // frenzy mark lands at 366, and with neither it takes 290.
            float y = 290;
            if (World.EvasionVisible) { GUI.Label(new Rect(520, y, 400, 36), "УКЛОНЕНИЕ", heading); y += 38; }
            // The critical mark lasts as long as the swing that rolled it.
            if (World.LastAttackCritical && World.AttackFlash > 0) { GUI.Label(new Rect(520, y, 400, 36), "КРИТ!", heading); y += 38; }
            if (World.Frenzy) GUI.Label(new Rect(520, y, 400, 36), "БЕШЕНСТВО · " + World.FrenzyRemaining.ToString("0.0") + " с", heading);
        }

        void DrawControls()
        {
            Pad(125, 540, "↑", Vector2.up); Pad(30, 620, "←", Vector2.left); Pad(220, 620, "→", Vector2.right); Pad(125, 700, "↓", Vector2.down);
            // GUI.Button is true once per click, so a click sets AttackHeld for Hold seconds;
            // clicking again moves the deadline instead of adding time.
            if (GUI.Button(new Rect(1250, 600, 170, 170), "Удар", button)) { World.AttackHeld = holdingAttack = true; attackUntil = Time.unscaledTime + Hold; }
            if (World.DodgeUnlocked)
            {
                // Dodge and the shockwave set request flags on World and start no timer.
                if (GUI.Button(new Rect(1070, 690, 160, 70), "Рывок", button)) World.DodgeRequested = true;
                // The strip under the dodge button fills by DodgeReady, which Bar clamps to 0..1.
                Bar(1070, 762, 160, 8, World.DodgeReady, new Color(.4f, .8f, .9f), null);
            }
            if (World.Progress.IsActiveSelected(RaidTalent.WardenShockwave))
            {
                if (GUI.Button(new Rect(1070, 590, 160, 70), "Волна", button)) World.SkillRequested = true;
                if (World.SkillCooldown > 0) GUI.Label(new Rect(1060, 662, 180, 22), "откат " + World.SkillCooldown.ToString("0.0") + " с", small);
            }
            // The other chosen skills fill two columns upwards from the action buttons.
            int slot = 0;
            foreach (var skill in World.Progress.SelectedActiveSkills())
            {
                // The shockwave has its own fixed button above, so it takes no slot here.
                if (skill == RaidTalent.WardenShockwave) continue;
                // Slots alternate between the right and left columns and climb 100 units every
                // two: slot 0 is at (1250, 490), slot 1 at (1070, 490) and slot 2 at (1250, 390).
                float x = slot % 2 == 0 ? 1250 : 1070, y = 490 - slot / 2 * 100; slot++;
                if (GUI.Button(new Rect(x, y, 160, 70), RaidSkills.Name(skill), button)) World.Abilities.TryCast(skill);
                float remaining = World.Abilities.Remaining(skill), cooldown = World.Abilities.Cooldown(skill);
                // With 4.2 s of effect left and a cooldown of 10, this gives "действует 4 · откат
                // 10"; the dot appears only when both parts show, and an empty string draws no
                // label.
                string state = (remaining > 0 ? "действует " + remaining.ToString("0") + (cooldown > 0 ? " · " : "") : "") + (cooldown > 0 ? "откат " + cooldown.ToString("0") : "");
                if (state.Length > 0) GUI.Label(new Rect(x - 10, y + 72, 180, 22), state, small);
            }
        }

        void Pad(float x, float y, string arrow, Vector2 direction)
        {
            if (!GUI.Button(new Rect(x, y, 90, 78), arrow, button)) return;
            // Each further tap renews the deadline and may switch direction, and heldMove follows,
            // so the later release still matches.
            World.MoveInput = heldMove = direction; holdingMove = true; moveUntil = Time.unscaledTime + Hold;
        }

        void DrawMenuButtons()
        {
            if (GUI.Button(new Rect(1295, 14, 125, 46), "Пауза", button)) World.TogglePause();
            MapButton();
            // Inventory appears only once it is unlocked; Skills appears only when Expeditions
            // exists and the opening reports the hero at home.
            if (World.Inventory.Unlocked && GUI.Button(new Rect(1295, 118, 125, 46), "Инвентарь", button)) World.Inventory.Open();
            if (World.Expeditions != null && World.Opening.AtHome && GUI.Button(new Rect(1295, 170, 125, 46), "Навыки", button)) World.Expeditions.OpenSkills();
        }

        // The only way to open the map: Hidden → Mini → Full → Hidden.
        void MapButton()
        {
            if (GUI.Button(new Rect(1295, 66, 125, 46), "Карта", button))
                SetMapMode(mapMode == RaidMapMode.Hidden ? RaidMapMode.Mini : mapMode == RaidMapMode.Mini ? RaidMapMode.Full : RaidMapMode.Hidden);
        }

        /// <summary>
        /// North is up. Floor hidden by the opening stays dark until InvalidateMap; a replaced
        /// dungeon also rebuilds the cached runs.
        /// </summary>
        void DrawMap(float left, float top, float cell)
        {
            // The backdrop covers the whole grid plus a 6-unit border, even where no floor is
            // visible.
            Fill(left - 6, top - 6, RaidDungeonLayout.Width * cell + 12, RaidDungeonLayout.Depth * cell + 12, new Color(.02f, .03f, .035f, .92f));
            if (mapRuns == null || mapDungeon != World.Dungeon)
            {
                mapDungeon = World.Dungeon; mapRuns = new List<(int x, int z, int length)>();
                for (int z = 0; z < RaidDungeonLayout.Depth; z++)
                    for (int x = 0; x < RaidDungeonLayout.Width; x++)
                    {
                        if (!MapCell(x, z)) continue;
                        // Advancing x here extends the run and lets the outer loop resume just
                        // past its end; visible floor at x 4..7 in a row yields the single run (4,
                        // z, 4).
                        int start = x; while (MapCell(x + 1, z)) x++;
                        mapRuns.Add((start, z, x - start + 1));
                    }
            }
            foreach (var run in mapRuns)
                Fill(left + run.x * cell, top + (RaidDungeonLayout.Depth - 1 - run.z) * cell, run.length * cell, cell, new Color(.46f, .52f, .48f));
            var hero = World.Dungeon.ToCell(World.Hero.position);
            // The marker is two cells square and centred on the hero's cell; on the mini map, cell
            // x 10 starts at left + 28.5 and is 6 units wide. It is drawn even on hidden floor,
            // but not off the floor.
            if (World.Dungeon.IsFloor(hero.x, hero.y))
                Fill(left + (hero.x - .5f) * cell, top + (RaidDungeonLayout.Depth - 1.5f - hero.y) * cell, cell * 2, cell * 2, new Color(1f, .8f, .25f));
        }
        /// <summary>
        /// Reads the cached mapDungeon, which DrawMap has already synced with World.Dungeon; with
        /// no opening, all floor counts as visible.
        /// </summary>
        bool MapCell(int x, int z) => mapDungeon.IsFloor(x, z) && (World.Opening == null || World.Opening.MapVisible(x, z));

        void DrawPause()
        {
            Fill(0, 0, 1440, 810, new Color(.01f, .015f, .02f, .7f)); Fill(470, 150, 500, 500, new Color(.025f, .035f, .04f, .97f));
            GUI.Label(new Rect(490, 168, 460, 50), "ПАУЗА", heading);
            var skills = World.Progress.SelectedActiveSkills();
            // Lists every selected active skill, including the shockwave, 32 units apart from y
            // 264.
            GUI.Label(new Rect(500, 230, 440, 30), skills.Length == 0 ? "Умения не выбраны" : "Умения:", label);
            for (int i = 0; i < skills.Length; i++)
                GUI.Label(new Rect(500, 264 + i * 32, 440, 30), RaidSkills.Name(skills[i]) + " · " + RaidSkills.PowerText(World.Progress, skills[i]), label);
            if (GUI.Button(new Rect(520, 500, 400, 56), "Продолжить", button)) World.TogglePause();
            if (GUI.Button(new Rect(520, 570, 400, 56), "Начать заново", button)) World.Restart();
        }

        void DrawGameOver()
        {
            Fill(0, 0, 1440, 810, new Color(0f, 0f, 0f, .78f)); Fill(420, 250, 600, 300, new Color(.03f, .02f, .02f, .97f));
            // Game over reuses World.Notice as its message.
            GUI.Label(new Rect(450, 280, 540, 150), World.Notice, center);
            if (GUI.Button(new Rect(520, 460, 400, 60), "Начать заново", button)) World.Restart();
        }

        void Bar(float x, float y, float width, float height, float fraction, Color color, string text)
        {
            // Fractions outside 0..1 are clamped, so the filled part never overflows its dark
            // frame.
            Fill(x, y, width, height, new Color(0f, 0f, 0f, .6f)); Fill(x, y, width * Mathf.Clamp01(fraction), height, color);
            if (text != null) GUI.Label(new Rect(x, y, width, height), text, small);
        }
        /// <summary>
        /// A maximum of zero or less gives an empty bar instead of dividing by it.
        /// </summary>
        static float Fraction(float value, float maximum) => maximum > 0 ? value / maximum : 0;
        static void Fill(float x, float y, float width, float height, Color color)
        {
            // Resetting to white here overwrites the caller's colour, which is why OnGUI saves it
            // and restores it at the end.
            GUI.color = color; GUI.DrawTexture(new Rect(x, y, width, height), Texture2D.whiteTexture); GUI.color = Color.white;
        }
    }
}
