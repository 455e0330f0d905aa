using System;
using System.Collections.Generic;
using System.Linq;

// Stand-in for the Unity engine's immediate-mode GUI. Nothing is rendered: each frame's Repaint
// pass records what was drawn (labels, buttons, textures with their rectangles and colours) so
// the host can print the screen. A click that the host names by a control's text makes that
// button or toggle act on the next frame; a click at a point is sent as a MouseDown event.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum CursorLockMode { None, Locked, Confined }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    /// <summary>What one frame drew.</summary>
    public sealed class DrawnItem
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Color Color;
        public string Texture;
        public override string ToString() => Kind + " " + Rect + (Text != null ? " \"" + Text + "\"" : "") + (Texture != null ? " [" + Texture + "]" : "") + (Color != Color.white ? " " + Color : "");
    }

    public static class GUI
    {
        private static readonly List<DrawnItem> drawn = new List<DrawnItem>();
        private static (string Text, string After)? pendingClick;
        private static (string Label, float Value)? pendingSlider;
        private static bool afterSeen, sliderLabelSeen;
        private static string lastControl = "";

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static int depth { get; set; }

        /// <summary>What the last frame's Repaint pass drew.</summary>
        public static IReadOnlyList<DrawnItem> Drawn => drawn;

        internal static bool Recording => Event.current.type == EventType.Repaint;

        /// <summary>Asks for the control with this text (after a label holding the second text, if given) to be clicked next frame.</summary>
        public static void Click(string text, string after = null) { pendingClick = (text, after); }

        /// <summary>Asks for the first slider drawn after a label holding this text to take the value next frame.</summary>
        public static void SetSlider(string label, float value) { pendingSlider = (label, value); }

        /// <summary>True while a named click or slider value still waits for its control.</summary>
        public static bool Pending => pendingClick != null || pendingSlider != null;

        public static void ClearPending() { pendingClick = null; pendingSlider = null; }

        /// <summary>A left click at a point of the screen, sent as a MouseDown event next frame.</summary>
        public static void ClickAt(Vector2 point) { pendingMouse = point; }

        private static Vector2? pendingMouse;

        /// <summary>The mouse click waiting for the next frame's OnGUI, taken once.</summary>
        internal static Vector2? TakeMouse()
        {
            Vector2? m = pendingMouse;
            pendingMouse = null;
            return m;
        }

        internal static void BeginFrame()
        {
            drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            color = Color.white;
            GUILayout.Reset();
            afterSeen = sliderLabelSeen = false;
        }

        internal static void Record(string kind, Rect rect, string text, Texture texture = null)
        {
            if (text != null && (kind == "label" || kind == "box"))
            {
                lastControl = text;
                if (pendingClick?.After != null && Contains(text, pendingClick.Value.After)) afterSeen = true;
                if (pendingSlider != null && Contains(text, pendingSlider.Value.Label)) sliderLabelSeen = true;
            }
            if (!Recording) return;
            drawn.Add(new DrawnItem { Kind = kind, Rect = rect, Text = text, Color = color, Texture = texture?.name });
        }

        private static bool Contains(string text, string part) => Strip(text).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Text without rich-text tags.</summary>
        public static string Strip(string text) => text == null ? "" : System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Trim();

        /// <summary>True once, for the control that the pending click names.</summary>
        internal static bool TakeClick(string text)
        {
            if (pendingClick == null || !Recording) return false;
            var (want, after) = pendingClick.Value;
            if (after != null && !afterSeen) return false;
            if (!string.Equals(Strip(text), want, StringComparison.OrdinalIgnoreCase)) return false;
            pendingClick = null;
            return true;
        }

        internal static float TakeSlider(float value)
        {
            if (pendingSlider == null || !Recording || !sliderLabelSeen) return value;
            value = pendingSlider.Value.Value;
            pendingSlider = null;
            return value;
        }

        public static void Label(Rect position, string text) => Record("label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static void Box(Rect position, string text) => Record("box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", position, text);

        public static bool Button(Rect position, string text)
        {
            Record("button", position, text);
            return TakeClick(text);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, text);

        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record("texture", position, null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("texture", position, null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => Record("texture", position, null, image);
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUILayout
    {
        private static float x, y, left, rowHeight;
        private static int horizontal;
        private const float Line = 22f;

        internal static void Reset() { x = left = 10f; y = 10f; horizontal = 0; rowHeight = Line; }

        public static void BeginArea(Rect screenRect) { x = left = screenRect.x; y = screenRect.y; }
        public static void EndArea() { x = left = 10f; }

        private static Rect Next(GUILayoutOption[] options, float width = 100f, float height = Line)
        {
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
            {
                if (o.Kind == "width" || (o.Kind == "minwidth" && o.Value > width)) width = o.Value;
                if (o.Kind == "height") height = o.Value;
            }
            var r = new Rect(x, y, width, height);
            if (horizontal > 0) { x += width + 4f; rowHeight = Mathf.Max(rowHeight, height); }
            else y += height + 2f;
            return r;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("minwidth", minWidth);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expand", expand ? 1f : 0f);

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            if (horizontal++ == 0) rowHeight = Line;
        }

        public static void EndHorizontal()
        {
            if (horizontal > 0 && --horizontal == 0) { x = left; y += rowHeight + 2f; }
        }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { if (horizontal > 0) x += pixels; else y += pixels; }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", Next(options, 400f), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text, options);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record("button", Next(options), text);
            return GUI.TakeClick(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Record(value ? "toggle[x]" : "toggle[ ]", Next(options, 300f), text);
            return GUI.TakeClick(text) ? !value : value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text, options);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUI.Record("slider", Next(options, 160f), value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            return Mathf.Clamp(GUI.TakeSlider(value), Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            BeginHorizontal();
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                GUI.Record(i == selected ? "tab[*]" : "tab", Next(options, 110f), texts[i]);
                if (GUI.TakeClick(texts[i])) result = i;
            }
            EndHorizontal();
            return result;
        }
    }
}
