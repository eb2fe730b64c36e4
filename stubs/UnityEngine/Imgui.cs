// Stand-in for Unity's immediate-mode GUI (Unity engine IMGUI): GUI, GUILayout, GUIStyle, GUISkin, GUIContent, GUIUtility, Event; draws nothing, records each pass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    public sealed class Event
    {
        private EventType eventType;

        public static Event current { get; set; }

        public EventType type { get => eventType; set { eventType = value; if (value != EventType.Used) rawType = value; } }
        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }

        public void Use() => eventType = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow = 0, Clip = 1, Ellipsis = 2 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Font : Object { }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = Array.Empty<Texture2D>();
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, scaledBackgrounds = scaledBackgrounds, textColor = textColor };
    }

    public class GUIContent
    {
        public GUIContent(string text) : this(text, null, string.Empty) { }
        public GUIContent(string text, string tooltip) : this(text, null, tooltip) { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }

        public string text { get; set; }
        public string tooltip { get; set; }
        public Texture image { get; set; }

        public static GUIContent none => new GUIContent(string.Empty);
    }

    public class GUIStyle
    {
        private static GUIStyle noneStyle;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => noneStyle ??= new GUIStyle { name = "none" };

        public string name { get; set; } = string.Empty;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        private float FontPixels => fontSize > 0 ? fontSize : 13f;
        public float lineHeight => Mathf.Round(FontPixels * 1.25f);
        /// <summary>
        /// Text is measured with fixed metrics instead of font glyphs: size 0 counts as 13 pixels,
        /// so a line is Round(16.25) = 16 pixels high and each character 7 wide; a label with
        /// padding 2 (4 across, 2 down) measures "Hello" as 5 × 7 + 4 = 39 by 16 + 2 = 18.
        /// </summary>
        private float CharWidth => FontPixels * 7f / 13f;

        /// <summary>
        /// Tags are stripped even when richText is false, whereas Unity then measures them as
        /// literal text.
        /// </summary>
        private static string Plain(string text) =>
            string.IsNullOrEmpty(text) ? string.Empty : System.Text.RegularExpressions.Regex.Replace(text, "<[^<>]+>", string.Empty);

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth + padding.horizontal;
            float h = lines.Length * lineHeight + padding.vertical;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height + padding.vertical); }
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            int lines = 0;
            float inner = Math.Max(1f, width - padding.horizontal);
            foreach (string line in Plain(content?.text).Split('\n'))
            {
                // Wrapping counts characters, not words: 30 characters at 7 pixels in 100 inner
                // pixels give Ceiling(2.1) = 3 lines, where Unity breaks at spaces and can need
                // more.
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length * CharWidth / inner)) : 1;
            }
            return lines * lineHeight + padding.vertical;
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUISkin()
        {
            // Every style gets the same padding rule and white text in place of Unity's built-in
            // skin; a button, for example, pads 6 left and right and 3 top and bottom.
            GUIStyle Make(string n, int pad) => new GUIStyle { name = n, padding = new RectOffset(pad, pad, pad / 2, pad / 2), normal = { textColor = Color.white } };
            box = Make("box", 4);
            label = Make("label", 2);
            button = Make("button", 6);
            textField = Make("textfield", 3);
            window = Make("window", 8);
            verticalScrollbar = Make("verticalscrollbar", 0);
        }

        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }

    /// <summary>Recorder behind the IMGUI stand-in: runs the OnGUI passes of a frame and keeps the last one.</summary>
    internal static class Gui
    {
        internal static List<GuiRecord> lastPass = new List<GuiRecord>();
        internal static string pendingClick;
        internal static int pendingClickOccurrence = 1;
        private static int clickMatches;
        internal static readonly Dictionary<int, string> pendingTyping = new Dictionary<int, string>();
        private static List<GuiRecord> current = new List<GuiRecord>();
        private static string currentWindow;
        private static int fieldIndex;
        internal static GUISkin skin;

        internal static void RunPasses()
        {
            // One Layout event opens the frame, then mouse, drag and key events, then a closing
            // Repaint, and every started, live behaviour's OnGUI runs once per event; useGUILayout
            // is never read, whereas Unity skips Layout for a behaviour that sets it false.
            var events = new List<Event> { NewEvent(EventType.Layout) };
            for (int b = 0; b < 3; b++)
            {
                if (InputState.down.Contains(KeyCode.Mouse0 + b)) events.Add(NewEvent(EventType.MouseDown, b));
            }
            if (InputState.held.Contains(KeyCode.Mouse0) && InputState.mousePosition != InputState.lastMousePosition)
            {
                Event drag = NewEvent(EventType.MouseDrag);
                Vector3 d = InputState.mousePosition - InputState.lastMousePosition;
                drag.delta = new Vector2(d.x, -d.y);
                events.Add(drag);
            }
            for (int b = 0; b < 3; b++)
            {
                if (InputState.up.Contains(KeyCode.Mouse0 + b)) events.Add(NewEvent(EventType.MouseUp, b));
            }
            foreach (KeyCode k in InputState.down)
            {
                if (k < KeyCode.Mouse0) { Event e = NewEvent(EventType.KeyDown); e.keyCode = k; events.Add(e); }
            }
            events.Add(NewEvent(EventType.Repaint));
            InputState.lastMousePosition = InputState.mousePosition;

            foreach (Event e in events)
            {
                current = new List<GuiRecord>();
                fieldIndex = 0;
                clickMatches = 0;
                Event.current = e;
                foreach (MonoBehaviour mb in Engine.behaviours.ToArray())
                {
                    if (!Engine.IsLive(mb) || !Engine.started.Contains(mb)) continue;
                    MethodInfo m = Engine.FindMessage(mb.GetType(), "OnGUI");
                    if (m == null) continue;
                    GUI.BeginPass();
                    currentWindow = null;
                    try
                    {
                        m.Invoke(mb, null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Debug.LogException(ex.InnerException ?? ex);
                    }
                }
                if (e.rawType == EventType.Repaint) lastPass = current;
            }
            Event.current = null;
            pendingClick = null;
            pendingTyping.Clear();
        }

        private static Event NewEvent(EventType type, int button = 0)
        {
            Vector3 mp = InputState.mousePosition;
            return new Event { type = type, button = button, mousePosition = new Vector2(mp.x, Screen.height - mp.y) };
        }

        internal static void Record(string kind, string text)
        {
            current.Add(new GuiRecord(currentWindow, kind, text ?? string.Empty, kind == "window" || GUI.enabled));
        }

        /// <summary>
        /// A pending click matches in whichever pass first draws a control with that text, which is
        /// the Layout pass, and the mouse position is never tested; in Unity a button returns true
        /// only while handling the mouse event inside its rect, never during Layout.
        /// </summary>
        internal static bool Clicked(string kind, string text)
        {
            Record(kind, text);
            if (pendingClick == null || !GUI.enabled || string.IsNullOrEmpty(text)) return false;
            if (text.IndexOf(pendingClick, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (++clickMatches < pendingClickOccurrence) return false;
            pendingClick = null;
            GUI.changed = true;
            return true;
        }

        internal static string Field(string text, int maxLength)
        {
            int index = fieldIndex++;
            if (GUI.enabled && pendingTyping.TryGetValue(index, out string typed))
            {
                pendingTyping.Remove(index);
                text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                GUI.changed = true;
            }
            Record("field", text);
            return text ?? string.Empty;
        }

        internal static void Label(string kind, string text)
        {
            if (!string.IsNullOrEmpty(text)) Record(kind, text);
        }

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            // A window drawn without a title (its header drawn inside) is named by its id.
            string name = string.IsNullOrEmpty(title) ? "#" + id : title;
            Record("window", name);
            string outer = currentWindow;
            currentWindow = name;
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                currentWindow = outer;
            }
            return rect;
        }

        internal static int Grid(int selected, IEnumerable<string> texts)
        {
            int i = 0, result = selected;
            foreach (string t in texts)
            {
                if (Clicked("button", t) && result == selected) result = i;
                i++;
            }
            return result;
        }

        internal static void Reset()
        {
            lastPass = new List<GuiRecord>();
            current = new List<GuiRecord>();
            pendingClick = null;
            pendingTyping.Clear();
            skin = null;
            GUIUtility.systemCopyBuffer = string.Empty;
            GUIUtility.keyboardControl = 0;
            GUI.BeginPass();
            GUI.tooltip = string.Empty;
            GUI.depth = 0;
            Event.current = null;
        }
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin
        {
            get => Gui.skin != null ? Gui.skin : (Gui.skin = new GUISkin());
            set => Gui.skin = value;
        }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = string.Empty;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void BeginPass()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            changed = false;
            matrix = Matrix4x4.identity;
        }

        private static string T(GUIContent c) => c?.text;

        public static void Label(Rect position, string text, GUIStyle style) => Gui.Label("label", text);

        public static void Box(Rect position, string text, GUIStyle style) => Gui.Label("box", text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Gui.Label("box", T(content));

        public static bool Button(Rect position, GUIContent content) => Gui.Clicked("button", T(content));
        public static bool Button(Rect position, string text, GUIStyle style) => Gui.Clicked("button", text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Gui.Clicked("button", T(content));

        /// <summary>
        /// Both texture calls draw nothing and add no record, so textures never appear in the
        /// recorded pass.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        /// <summary>
        /// The window function runs at once inside the caller's OnGUI and the rect comes back
        /// unchanged, so DragWindow never moves it; Unity runs window functions later in the pass
        /// and returns the dragged position.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Gui.Window(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => Gui.Window(id, clientRect, func, T(title));

        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
    }

    public class GUILayout
    {
        private static string T(GUIContent c) => c?.text;

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Label("label", text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Label("label", T(content));

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Label("box", text);

        public static bool Button(string text, params GUILayoutOption[] options) => Gui.Clicked("button", text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Clicked("button", text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Clicked("button", T(content));

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Clicked("toggle", text) ? !value : value;
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Clicked("toggle", T(content)) ? !value : value;

        /// <summary>
        /// Typed text comes only from TypeGui, matched by the order in which fields are drawn in a
        /// pass; key events never edit a field as they do in Unity.
        /// </summary>
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Field(text, -1);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => Gui.Field(text, maxLength);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Field(text, -1);
        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => Gui.Field(text, maxLength);

        /// <summary>
        /// xCount is ignored, and a cell is clicked by its text like any button, giving that cell's
        /// index.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => Gui.Grid(selected, texts);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        /// <summary>
        /// The scroll position is always returned unchanged, since no wheel or drag input reaches
        /// the view, whereas Unity returns the scrolled position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("minWidth", minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("minHeight", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("maxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand);
    }

    public class GUILayoutUtility
    {
        private static float Opt(GUILayoutOption[] options, string kind, float fallback)
        {
            GUILayoutOption o = options?.LastOrDefault(x => x.kind == kind);
            return o?.value is float f ? f : fallback;
        }

        /// <summary>
        /// The rect always sits at the origin and only the width and height options are read; Unity
        /// places it by the current layout and honors min, max and expand options.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            new Rect(0f, 0f, Opt(options, "width", width), Opt(options, "height", height));
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
        public static int keyboardControl { get; set; }
    }
}
