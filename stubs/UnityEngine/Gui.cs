// Stand-in for the Unity engine's immediate-mode GUI: nothing is drawn; every control of a frame is
// recorded as a line of text, and a typed click presses the next button or toggle whose caption holds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public class Font : Object { public Font() { } public Font(string name) { this.name = name; } }

    public class GUIStyleState { public Texture2D background { get; set; } public Color textColor { get; set; } = Color.white; public Texture2D[] scaledBackgrounds { get; set; } }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public string name { get; set; } = "";
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor, scaledBackgrounds = s.scaledBackgrounds };
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; clipping = other.clipping;
            RectOffset R(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
            padding = R(other.padding); margin = R(other.margin); border = R(other.border); overflow = R(other.overflow); name = other.name;
        }
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// The size is estimated from the character count and font size with fixed factors, not
        /// measured from the font's glyphs as Unity does.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * Math.Max(fontSize, 12) * 0.6f + padding.horizontal, Math.Max(fontSize, 12) * 1.3f + padding.vertical);
        public float CalcHeight(GUIContent content, float width) { Vector2 s = CalcSize(content); return s.y * Math.Max(1, (float)Math.Ceiling(s.x / Math.Max(1, width))); }
    }

    public class GUIContent { public string text; public string tooltip; public GUIContent() { } public GUIContent(string text) { this.text = text; } public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; } public static GUIContent none => new GUIContent(""); }

    public class GUISkin : Object
    {
        public Font font { get; set; } = new Font("Default");
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
    }

    public sealed class GUILayoutOption { internal readonly string kind; internal readonly float value; internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; } }

    public static class GUI
    {
        static GUISkin skinValue;
        static readonly List<string> lines = new List<string>();
        static string[] last = new string[0];
        internal static string pendingClick;
        internal static bool clickUsed;
        internal static int depth;
        internal static bool inFrame;
        public static GUISkin skin
        {
            get { if (!inFrame) throw new ArgumentException("GUI functions can only be called from inside OnGUI."); return skinValue ?? (skinValue = new GUISkin()); }
            set => skinValue = value;
        }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        /// <summary>
        /// No control here ever sets this. Unity sets it when a control's value changes, such as a
        /// toggle flip or a slider drag.
        /// </summary>
        public static bool changed { get; set; }

        internal static void BeginFrame() { lines.Clear(); depth = 0; enabled = true; inFrame = true; }
        internal static void EndFrame() { inFrame = false; last = lines.ToArray(); }
        internal static string Describe() => last.Length == 0 ? "(no IMGUI controls drawn)\n" : string.Join("\n", last) + "\n";
        static string lastLine = "";
        /// <summary>A typed click "TEXT=VALUE" drags the next slider drawn after a line holding TEXT to VALUE.</summary>
        internal static float Slide(float value, float min, float max)
        {
            int split = pendingClick?.LastIndexOf('=') ?? -1;
            if (split <= 0 || !enabled || lastLine.IndexOf(pendingClick.Substring(0, split), StringComparison.Ordinal) < 0
                || !float.TryParse(pendingClick.Substring(split + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float target)) return value;
            pendingClick = null; clickUsed = true; return Mathf.Clamp(target, Math.Min(min, max), Math.Max(min, max));
        }
        internal static void Record(string line) { lastLine = line ?? ""; string indent = new string(' ', depth * 2); lines.Add(indent + (line ?? "").Replace("\n", "\n" + indent + "  ") + (enabled ? "" : " (disabled)")); }
        internal static bool Press(string caption)
        {
            if (pendingClick == null || !enabled || caption == null || caption.IndexOf(pendingClick, StringComparison.Ordinal) < 0) return false;
            pendingClick = null; clickUsed = true; return true;
        }

        public static void Box(Rect position, string text) => Record("[box] " + text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("[box] " + text);
        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static bool Button(Rect position, string text) { Record("[" + text + "]"); return Press(text); }
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow(Rect position) { }
        public static void DragWindow() { }
        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => GUILayout.Window(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => GUILayout.Window(id, clientRect, func, text);
        public static void FocusWindow(int id) { }
        public static void BringWindowToFront(int id) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption("width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("height", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("minwidth", w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption("maxwidth", w);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption("minheight", h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption("expandwidth", e ? 1 : 0);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => Window(id, screenRect, func, text, null, options);
        /// <summary>
        /// This returns screenRect unchanged and ignores style and options. Unity's layout window
        /// returns the rectangle resized to fit its contents.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record("== window: " + text + " ==");
            GUI.depth++;
            try { func(id); } finally { GUI.depth--; }
            return screenRect;
        }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(content?.text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record("[box] " + text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("[box] " + text);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, null, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("[" + text + "]"); return GUI.Press(text); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Button(content?.text, style, options);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, null, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record((value ? "[x] " : "[ ] ") + text); return GUI.Press(text) ? !value : value; }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float moved = GUI.Slide(value, leftValue, rightValue);
            GUI.Record("<slider " + leftValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + " .. " + rightValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ">");
            return moved;
        }
        /// <summary>
        /// The text is always returned as given, so the field never edits it here, unlike Unity's
        /// text field.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) { GUI.Record("[text: " + text + "]"); return text; }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// Layout groups, spacing and the GUILayoutOption values have no effect here, since nothing
        /// is laid out.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position is returned unchanged, so scroll views never scroll here.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
