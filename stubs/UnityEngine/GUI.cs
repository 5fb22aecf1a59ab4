// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Records each box, button and label as a GuiRecord instead of drawing it, with its rectangle
    /// mapped through the scroll offset and GUI.matrix. The host reads the last frame's records,
    /// and Click or ClickPoint queue a press that a later Button call with matching text and
    /// rectangle returns.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public bool wordWrap { get; set; }
    }

    public class GUISkin : Object
    {
        internal GUISkin() { }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
    }

    public sealed class GuiRecord
    {
        public string Kind;
        public string Text;
        public Rect ScreenRect;
        public bool Enabled;
        public int Depth;
    }

    public static class GuiRecorder
    {
        static List<GuiRecord> current = new List<GuiRecord>();
        static IReadOnlyList<GuiRecord> last = Array.Empty<GuiRecord>();
        static string pendingText;
        static Rect pendingRect;
        static bool hasPending, pendingArmed;
        internal static bool Clicked { get; private set; }

        public static IReadOnlyList<GuiRecord> LastFrame => last;

        public static bool Click(string text)
        {
            text ??= "";
            GuiRecord found = null;
            foreach (var r in last)
            {
                if (r.Kind != "button" || !r.Enabled || !r.Text.Contains(text, StringComparison.Ordinal)) continue;
                if (r.Text == text) { found = r; break; }
                found ??= r;
            }
            if (found == null) return false;
            SetPending(found);
            return true;
        }

        public static bool ClickPoint(float x, float y)
        {
            GuiRecord found = null;
            var p = new Vector2(x, y);
            foreach (var r in last)
                if (r.Kind == "button" && r.Enabled && r.ScreenRect.Contains(p) && (found == null || r.Depth <= found.Depth)) found = r;
            if (found == null) return false;
            SetPending(found);
            return true;
        }

        static void SetPending(GuiRecord r) { pendingText = r.Text; pendingRect = r.ScreenRect; hasPending = true; pendingArmed = false; }

        internal static void Clear() { current = new List<GuiRecord>(); last = Array.Empty<GuiRecord>(); hasPending = false; pendingArmed = false; pendingText = null; }

        internal static void BeginFrame() { current = new List<GuiRecord>(); Clicked = false; if (hasPending) pendingArmed = true; }

        internal static void EndFrame()
        {
            last = current;
            current = new List<GuiRecord>();
            if (hasPending && pendingArmed) { hasPending = false; pendingArmed = false; pendingText = null; }
        }

        internal static bool Add(string kind, string text, Rect screen, bool enabled, int depth)
        {
            text ??= "";
            current.Add(new GuiRecord { Kind = kind, Text = text, ScreenRect = screen, Enabled = enabled, Depth = depth });
            if (kind != "button" || !enabled || !hasPending || !pendingArmed || text != pendingText) return false;
            if (MathF.Abs(screen.x - pendingRect.x) > 0.5f || MathF.Abs(screen.y - pendingRect.y) > 0.5f ||
                MathF.Abs(screen.width - pendingRect.width) > 0.5f || MathF.Abs(screen.height - pendingRect.height) > 0.5f) return false;
            hasPending = false; pendingArmed = false; pendingText = null; Clicked = true;
            return true;
        }
    }

    public static class GUI
    {
        static GUISkin defaultSkin, currentSkin;
        static readonly List<Vector2> scrolls = new List<Vector2>();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => currentSkin ?? (currentSkin = DefaultSkin);
            set => currentSkin = value ?? DefaultSkin;
        }

        static GUISkin DefaultSkin => defaultSkin ??= new GUISkin
        {
            name = "Default skin",
            label = new GUIStyle { alignment = TextAnchor.UpperLeft, wordWrap = true, normal = new GUIStyleState { textColor = Color.white } },
            box = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = Color.white } },
            button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = Color.white } },
        };

        /// <summary>
        /// Only offsets later rectangles, without clipping or scrollbars, and returns the position
        /// unchanged, where Unity returns the scrolled position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Vector2 o = Offset();
            scrolls.Add(new Vector2(o.x + position.x - scrollPosition.x, o.y + position.y - scrollPosition.y));
            return scrollPosition;
        }

        public static void EndScrollView() { if (scrolls.Count > 0) scrolls.RemoveAt(scrolls.Count - 1); }

        /// <summary>
        /// The style is ignored here and nothing is drawn, where Unity draws with it.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => GuiRecorder.Add("box", text, ToScreen(position), enabled, depth);
        /// <summary>
        /// Returns true only for a press queued through GuiRecorder that matches this text and
        /// rectangle, where Unity reports a real mouse click.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => GuiRecorder.Add("button", text, ToScreen(position), enabled, depth);
        public static void Label(Rect position, string text, GUIStyle style) => GuiRecorder.Add("label", text, ToScreen(position), enabled, depth);

        /// <summary>
        /// Draws nothing here, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        internal static void BeginFrame() => GuiRecorder.BeginFrame();
        internal static void BeginBehaviour() { matrix = Matrix4x4.identity; color = Color.white; enabled = true; depth = 0; scrolls.Clear(); }
        internal static void EndFrame() { scrolls.Clear(); GuiRecorder.EndFrame(); }

        static Vector2 Offset() => scrolls.Count > 0 ? scrolls[scrolls.Count - 1] : new Vector2(0f, 0f);

        static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset();
            Matrix4x4 m = matrix;
            Vector3 a = m.MultiplyPoint(new Vector3(r.x + o.x, r.y + o.y, 0f));
            Vector3 b = m.MultiplyPoint(new Vector3(r.x + o.x + r.width, r.y + o.y + r.height, 0f));
            float x0 = MathF.Min(a.x, b.x), y0 = MathF.Min(a.y, b.y);
            return new Rect(x0, y0, MathF.Max(a.x, b.x) - x0, MathF.Max(a.y, b.y) - y0);
        }
    }
}
