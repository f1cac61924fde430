// Stands in for Unity's IMGUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, Event): nothing is
// painted; every text a label, box, button, toggle, field or window shows is written, in drawing
// order, to the StandInRuntime capture, and a button/toggle armed by StandInRuntime.Click reports a
// press. Sizes come from a fixed-pitch estimate of the font (half the font size a character).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12
    }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; } = new Vector2(-1f, -1f);
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public EventType rawType => type;

        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public override string ToString() { return "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")"; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
    }

    public class GUIStyle
    {
        private static readonly Regex _tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.Compiled);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => new GUIStyle();

        public string name { get; set; } = "";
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
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        private float Size => fontSize > 0 ? fontSize : 13f;
        public float lineHeight => Mathf.Round(Size * 1.2f);

        /// <summary>What a reader sees of the text: the markup of rich text is not shown.</summary>
        internal string Shown(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return richText ? _tags.Replace(text, "") : text;
        }

        private float Width(string line) { return line.Length * Size * 0.5f; }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content != null ? content.text : "").Split('\n');
            float widest = 0f;
            foreach (string line in lines) widest = Math.Max(widest, Width(line));
            return new Vector2(widest + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }

        /// <summary>
        /// Unity wraps by glyph widths; this estimate allows (width - padding) / (half the size)
        /// characters a line. Example: the default label (size 13, padding 3 each side), width 100:
        /// perLine is 94 / 6.5 = 14, and one 20-letter word overflows once, giving 2 lines, 2 × 16
        /// + 6 = 38.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = Shown(content != null ? content.text : "");
            if (!wordWrap) return text.Split('\n').Length * lineHeight + padding.vertical;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / (Size * 0.5f)));
            int lines = 0;
            foreach (string paragraph in text.Split('\n'))
            {
                int used = 0;
                int count = 1;
                foreach (string word in paragraph.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need > perLine && used > 0)
                    {
                        count++;
                        used = word.Length;
                    }
                    else
                    {
                        used = need;
                    }
                    while (used > perLine)
                    {
                        count++;
                        used -= perLine;
                    }
                }
                lines += count;
            }
            return lines * lineHeight + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            minWidth = maxWidth = CalcSize(content).x;
        }

        public static implicit operator GUIStyle(string styleName) { return GUI.skin.FindStyle(styleName) ?? new GUIStyle(); }
    }

    public class GUISkin : ScriptableObject
    {
        public GUISkin()
        {
            label = new GUIStyle { name = "label", richText = true, wordWrap = true };
            label.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            label.padding = new RectOffset(3, 3, 3, 3);
            box = new GUIStyle(label) { name = "box", alignment = TextAnchor.UpperCenter };
            button = new GUIStyle(label) { name = "button", alignment = TextAnchor.MiddleCenter, wordWrap = false };
            toggle = new GUIStyle(label) { name = "toggle", wordWrap = false };
            textField = new GUIStyle(label) { name = "textfield", wordWrap = false, richText = false };
            textArea = new GUIStyle(textField) { name = "textarea", wordWrap = true };
            window = new GUIStyle(label) { name = "window", alignment = TextAnchor.UpperCenter };
            horizontalSlider = new GUIStyle { name = "horizontalslider" };
            horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
            verticalScrollbar = new GUIStyle { name = "verticalscrollbar" };
            scrollView = new GUIStyle { name = "scrollview" };
            font = null;
        }

        public Font font { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle scrollView { get; set; }

        /// <summary>
        /// Only the skin's built-in styles are searched in this stub; Unity's FindStyle also looks
        /// through customStyles.
        /// </summary>
        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle style in new[] { label, box, button, toggle, textField, textArea, window, horizontalSlider, horizontalSliderThumb, verticalScrollbar, scrollView })
                if (string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase)) return style;
            return null;
        }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
        internal string Kind { get; }
        internal float Value { get; }
    }

    public static class GUI
    {
        private static GUISkin _skin;

        public static GUISkin skin
        {
            get => _skin ?? (_skin = new GUISkin());
            set => _skin = value;
        }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static string tooltip { get; set; } = "";

        public delegate void WindowFunction(int id);

        internal static void ResetState()
        {
            color = Color.white;
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
            changed = false;
        }

        // ---- what gets "seen" ----

        internal static void Show(string text, GUIStyle style)
        {
            if (color.a <= 0f || string.IsNullOrEmpty(text)) return;
            StandInRuntime.Draw((style ?? skin.label).Shown(text), null);
        }

        // A label drawn again a few pixels off (an outline or a drop shadow) is read once.
        private static void ShowAt(Rect where, string text, GUIStyle style)
        {
            if (color.a <= 0f || string.IsNullOrEmpty(text)) return;
            StandInRuntime.Draw((style ?? skin.label).Shown(text), where);
        }

        internal static bool Pressable(string text, GUIStyle style)
        {
            Show(text, style);
            return enabled && StandInRuntime.TakeClick(text);
        }

        private static string TextOf(GUIContent content) { return content != null ? content.text : ""; }

        public static void Label(Rect position, string text) { ShowAt(position, text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { ShowAt(position, text, style); }
        public static void Label(Rect position, GUIContent content) { ShowAt(position, TextOf(content), skin.label); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { ShowAt(position, TextOf(content), style); }
        /// <summary>
        /// Images are never drawn or recorded in this stub; only text reaches the capture, and
        /// every DrawTexture call below is empty too.
        /// </summary>
        public static void Label(Rect position, Texture image) { }

        public static void Box(Rect position, string text) { Show(text, skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Show(text, style); }
        public static void Box(Rect position, GUIContent content) { Show(TextOf(content), skin.box); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Show(TextOf(content), style); }

        public static bool Button(Rect position, string text) { return Pressable(text, skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Pressable(text, style); }
        public static bool Button(Rect position, GUIContent content) { return Pressable(TextOf(content), skin.button); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Pressable(TextOf(content), style); }

        /// <summary>
        /// GUI.changed is not set when a toggle flips here, where Unity sets it; a caller that
        /// tests GUI.changed sees no change.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text) { return Pressable(text, skin.toggle) ? !value : value; }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return Pressable(text, style) ? !value : value; }

        /// <summary>
        /// Text fields return their text unchanged in this stub, so nothing can be typed, and
        /// maxLength is ignored; in Unity the user edits the text.
        /// </summary>
        public static string TextField(Rect position, string text) { Show(text, skin.textField); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { Show(text, style); return text; }
        public static string TextField(Rect position, string text, int maxLength) { Show(text, skin.textField); return text; }
        public static string TextArea(Rect position, string text) { Show(text, skin.textArea); return text; }
        public static string PasswordField(Rect position, string password, char maskChar) { Show(new string(maskChar, (password ?? "").Length), skin.textField); return password; }

        /// <summary>
        /// The slider never moves here and returns the value given, and GUI.changed stays false.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, string text) { Show(text, skin.box); }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void EndGroup() { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }

        /// <summary>
        /// Unity calls the window function later in its own window pass and returns a rect moved by
        /// dragging; here it runs at once, inside the caller's drawing order, and the rect comes
        /// back as given.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Show(text, skin.window);
            func(id);
            return clientRect;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Show(text, style);
            func(id);
            return clientRect;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content)
        {
            return Window(id, clientRect, func, TextOf(content));
        }
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, text); }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void FocusWindow(int windowID) { }
        public static void BringWindowToFront(int windowID) { }

        public static void SetNextControlName(string name) { }
        /// <summary>
        /// No control ever takes focus in this stub, so this is always empty and SetNextControlName
        /// and FocusControl do nothing.
        /// </summary>
        public static string GetNameOfFocusedControl() { return ""; }
        public static void FocusControl(string name) { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Options are built but every GUILayout call ignores them; no control is laid out or
        /// sized.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
        public static GUILayoutOption MinWidth(float width) { return new GUILayoutOption("MinWidth", width); }
        public static GUILayoutOption MaxWidth(float width) { return new GUILayoutOption("MaxWidth", width); }
        public static GUILayoutOption MinHeight(float height) { return new GUILayoutOption("MinHeight", height); }
        public static GUILayoutOption MaxHeight(float height) { return new GUILayoutOption("MaxHeight", height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand ? 1 : 0); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("ExpandHeight", expand ? 1 : 0); }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Show(text, GUI.skin.label); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Show(text, style); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { GUI.Show(content != null ? content.text : "", GUI.skin.label); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Show(content != null ? content.text : "", style); }
        public static void Label(Texture image, params GUILayoutOption[] options) { }

        public static void Box(string text, params GUILayoutOption[] options) { GUI.Show(text, GUI.skin.box); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Show(text, style); }

        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Pressable(text, GUI.skin.button); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Pressable(text, style); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return GUI.Pressable(content != null ? content.text : "", GUI.skin.button); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Pressable(content != null ? content.text : "", style); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Pressable(text, GUI.skin.toggle) ? !value : value; }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Pressable(text, style) ? !value : value; }

        public static string TextField(string text, params GUILayoutOption[] options) { GUI.Show(text, GUI.skin.textField); return text; }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { GUI.Show(text, GUI.skin.textField); return text; }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Show(text, style); return text; }
        public static string TextArea(string text, params GUILayoutOption[] options) { GUI.Show(text, GUI.skin.textArea); return text; }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Show(text, style); }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Show(text, style); }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, string text) { GUI.Show(text, GUI.skin.box); }
        public static void EndArea() { }
        /// <summary>
        /// Scroll views never scroll here; the position passed in is returned and everything inside
        /// is captured, seen or not.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            // Unlike Unity, whose GUILayout.Window fits the rect to its contents, this returns
            // screenRect as given.
            return GUI.Window(id, screenRect, func, text);
        }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Window(id, screenRect, func, text, style);
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// Unity throws ExitGUIException here to end the OnGUI pass; this stub returns and the
        /// caller's code after it keeps running.
        /// </summary>
        public static void ExitGUI() { }
    }
}
