// Stand-in for UnityEngine's immediate-mode GUI and its value types (GUI, GUILayout, GUIContent, GUIStyle, Rect, Color):
// plain, nothing is drawn here; the calls keep their state and return what an undrawn GUI would.
using System;

namespace UnityEngine
{
    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Color contentColor { get; set; } = Color.white;

        /// <summary>Boxes drawn, as the screen would show them: the host sees each one.</summary>
        public static event Action<Rect, string> Drawn;

        public static void Box(Rect position, string text) => Drawn?.Invoke(position, text);

        internal static void Draw(Rect position, string text) => Drawn?.Invoke(position, text);
    }

    /// <summary>Controls laid out one under another, a line each, from the top of the area begun.</summary>
    public static class GUILayout
    {
        private const float LineHeight = 20f;
        private static Rect area;
        private static float next;

        public static void BeginArea(Rect screenRect)
        {
            area = screenRect;
            next = screenRect.y;
        }

        public static void EndArea() => BeginArea(default);

        public static void Label(string text, params GUILayoutOption[] options) => Place(text, options);

        /// <summary>Drawn; never clicked, as no pointer presses it here.</summary>
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Place(content.text, options);
            return false;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };

        private static void Place(string text, GUILayoutOption[] options)
        {
            GUI.Draw(new Rect(area.x, next, options.Length > 0 ? options[0].width : area.width, LineHeight), text);
            next += LineHeight;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The id of the GUI control with keyboard focus; 0 when none has it.</summary>
        public static int keyboardControl { get; set; }
    }

    public class GUIContent
    {
        public string text { get; set; }
        public string tooltip { get; set; }

        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUIStyle { }

    public sealed class GUILayoutOption { internal float width; }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1, 1, 1, 1);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color) =>
            $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}{Byte(color.a):X2}";

        private static int Byte(float channel) => (int)Math.Round(Mathf.Clamp01(channel) * 255f);
    }
}
