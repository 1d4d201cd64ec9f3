// Stand-in for the Unity engine's immediate-mode GUI and input: keys, events, labels and styles.
// Labels are recorded instead of drawn, so the host can print what a frame showed; text is measured
// with a plain width per character and height per line.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Pause, ScrollLock, Numlock, CapsLock,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Delete, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Minus, Equals, Comma, Period, Slash, Backslash, Semicolon, Quote, BackQuote, LeftBracket, RightBracket,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public enum EventType
    {
        KeyDown,
        Repaint
    }

    public sealed class Event
    {
        // Set by the frame runner for each OnGUI pass.
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }

        public KeyCode keyCode { get; internal set; }
    }

    public enum FontStyle
    {
        Normal
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            font = other.font;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; }

        public Font font { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();

        public Vector2 CalcSize(GUIContent content)
        {
            return TextMeasure.Measure(content.text, fontSize, richText, 0f);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            return TextMeasure.Measure(content.text, fontSize, richText, wordWrap ? width : 0f).y;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static Color color { get; set; } = Color.white;

        // What Label drew in the current frame; the frame runner clears it as a frame starts.
        public static List<(string text, int fontSize, TextAnchor alignment, Color color)> DrawnLabels { get; } =
            new List<(string, int, TextAnchor, Color)>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            DrawnLabels.Add((text, style.fontSize, style.alignment, color));
        }

        // A texture only fills a rectangle with colour; there is no screen to fill.
        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    internal static class TextMeasure
    {
        // Engine's default size for a style that sets none.
        private const int DefaultFontSize = 13;
        private static readonly Regex RichTextTag = new Regex("<[^<>]*>");

        // Every character is half the font size wide and every line 1.2 font sizes high; a wrap width
        // above zero breaks longer lines into as many rows as they need.
        internal static Vector2 Measure(string text, float fontSize, bool richText, float wrapWidth)
        {
            float size = fontSize > 0f ? fontSize : DefaultFontSize;
            string plain = richText ? RichTextTag.Replace(text ?? string.Empty, string.Empty) : text ?? string.Empty;
            float widest = 0f;
            int rows = 0;
            foreach (string line in plain.Split('\n'))
            {
                float width = line.Length * size * 0.5f;
                bool wraps = wrapWidth > 0f && width > wrapWidth;
                rows += wraps ? (int)System.Math.Ceiling(width / wrapWidth) : 1;
                widest = Mathf.Max(widest, wraps ? wrapWidth : width);
            }
            return new Vector2(widest, rows * size * 1.2f);
        }
    }
}
