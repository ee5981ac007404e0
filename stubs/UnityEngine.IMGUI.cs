// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin). It draws nothing: it
// records each control drawn in an OnGUI pass, in order, and the control that the host names for a
// pass answers as clicked in it.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public static class GUI
    {
        // One control as drawn: its kind, text, value and, for the GUI (not GUILayout) calls, its rect.
        public sealed class Control
        {
            public string kind, text, value;
            public Rect? rect;
        }

        // The controls of the current pass; the host reads them after it.
        public static readonly List<Control> drawn = new List<Control>();
        private static int s_click = -1;

        // Starts an OnGUI pass in which control number click (0-based; -1 for none) is clicked.
        public static void BeginPass(int click)
        {
            drawn.Clear();
            s_click = click;
        }

        // Records a control and tells whether it is the clicked one.
        internal static bool Record(string kind, string text, string value, Rect? rect)
        {
            drawn.Add(new Control { kind = kind, text = text, value = value, rect = rect });
            return drawn.Count - 1 == s_click;
        }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture image) { }

        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", text, null, position); }

        public static bool Button(Rect position, string text, GUIStyle style) { return Record("Button", text, null, position); }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("Label", text, null, null); }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Record("Button", text, null, null); }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Record("Toggle", text, value ? "on" : "off", null) ? !value : value;
        }

        // A slider is not dragged here: it hands its value back unchanged.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            GUI.Record("Slider", null, value.ToString(CultureInfo.InvariantCulture), null);
            return value;
        }

        // Each entry is a control of its own, so a click names the entry.
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Record("Tab", texts[i], i == selected ? "selected" : null, null)) result = i;
            return result;
        }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
    }

    // Layout is not computed here, so an option carries nothing.
    public sealed class GUILayoutOption { }

    public class GUIStyle
    {
        public GUIStyle() { }

        // Copies every setting; each state is copied too, so changing one style never changes another.
        public GUIStyle(GUIStyle other)
        {
            foreach (FieldInfo f in typeof(GUIStyle).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                object v = f.GetValue(other);
                GUIStyleState s = v as GUIStyleState;
                f.SetValue(this, s != null ? new GUIStyleState { background = s.background, textColor = s.textColor } : v);
            }
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarRightButton { get; set; } = new GUIStyle();
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
