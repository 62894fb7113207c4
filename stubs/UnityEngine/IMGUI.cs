/*
 * Stand-in for the Unity engine's immediate-mode GUI. Nothing is laid out or drawn: each control
 * is recorded for the host (Host.Controls), and answers the input that the host queued for it,
 * the K-th control of its kind and caption (text fields by control name) in the pass.
 */
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }

    public sealed class Event
    {
        internal readonly Host.Gesture input;

        internal Event(EventType type, Host.Gesture input)
        {
            this.type = rawType = type;
            this.input = input;
            mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }

        public static Event current { get; internal set; }
        public EventType type { get; private set; }
        public EventType rawType { get; }
        public Vector2 mousePosition { get; }
        public void Use() { type = EventType.Used; }
    }

    public sealed class GUILayoutOption { }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            foreach (var field in typeof(GUIStyle).GetFields())
            {
                object value = field.GetValue(other);
                field.SetValue(this, value is GUIStyleState state ? new GUIStyleState { background = state.background, textColor = state.textColor } : value);
            }
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(),
            label = new GUIStyle(), horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        private static string nextName, focusedName = "";

        public static Matrix4x4 matrix;
        public static Color color = Color.white, backgroundColor = Color.white;
        public static int depth;
        public static bool enabled = true, changed;
        public static GUISkin skin = new GUISkin();

        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() { return GUIUtility.keyboardControl == 0 ? "" : focusedName; }
        public static void DragWindow(Rect position) { }

        internal static void BeginPass() { seen.Clear(); nextName = null; }

        // Records a control, and gives the input of this event when it is meant for that control.
        internal static Host.Gesture Control(string kind, string caption, string value, EventType answersOn)
        {
            string key = kind + "\n" + caption;
            seen[key] = seen.TryGetValue(key, out int count) ? count + 1 : 1;
            Host.Controls.Add(new Host.Control(kind, caption, value, enabled));
            Host.Gesture input = Event.current?.input;
            bool hit = input != null && enabled && Event.current.rawType == answersOn && input.Kind == kind
                && input.Caption == caption && input.Index == seen[key];
            return hit ? input : null;
        }

        internal static string TakeName()
        {
            string name = nextName ?? "";
            nextName = null;
            return name;
        }

        internal static void Focus(string name)
        {
            focusedName = name;
            GUIUtility.keyboardControl = 1;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The window is neither drawn nor moved here: screenRect comes back as given, and
        /// DragWindow does nothing, whereas Unity returns the rectangle after layout and dragging.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Control("window", text, "", EventType.Used);
            func(id);
            return screenRect;
        }

        /// <summary>
        /// Groups, spacing, scroll views and size options do nothing here, while Unity lays
        /// controls out by them.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }

        public static void Label(Texture image, params GUILayoutOption[] options)
        {
            GUI.Control("image", image.width + "x" + image.height, "", EventType.Used);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Control("label", text, "", EventType.Used);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Control("button", text, "", EventType.MouseUp) != null;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Control("toggle", text, value ? "on" : "off", EventType.MouseUp) != null ? !value : value;
        }

        // Typing replaces the text and focuses the field.
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // Unity instead edits the text one key at a time at the cursor, and sets GUI.changed
            // when the text differs.
            string name = GUI.TakeName();
            Host.Gesture input = GUI.Control("field", name, text, EventType.KeyDown);
            if (input == null) return text;
            GUI.Focus(name);
            return input.Text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            Host.Gesture input = GUI.Control("slider", "", value.ToString("0.###", CultureInfo.InvariantCulture), EventType.MouseDrag);
            if (input == null) return value;
            // Only sliders set GUI.changed here; in Unity, toggles and text fields also set it
            // when their value changes.
            GUI.changed = true;
            return leftValue + input.Fraction * (rightValue - leftValue);
        }
    }
}
