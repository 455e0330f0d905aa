/*
 * Shows a mode title and an upper-cased map name near the top of the screen for six seconds,
 * fading in over the first half second and out over the last second. Show sets the text and
 * timestamp locally, and ShowEverywhere also sends them through PvpMessage. Draw has to be called
 * from an IMGUI pass and paints only during Repaint events.
 */
using UnityEngine;

namespace VoidGuns.Content;

// A mode banner across the crew's HUD when a match starts: the mode first, then the map, big and centered.
internal static class PvpBanner
{
    static string title, subtitle;
    /// <summary>
    /// Far in the past, so the age stays large until Show sets a real time.
    /// </summary>
    static float shownAt = -100f;
    static GUIStyle big, small;

    public static void Show(string mode, string map)
    {
        title = mode;
        subtitle = map.ToUpperInvariant();
        // Unscaled time keeps the banner's six seconds unchanged when the game's time scale
        // changes.
        shownAt = Time.unscaledTime;
    }

    public static void ShowEverywhere(string mode, string map)
    {
        Show(mode, map);
        PvpMessage.SendBanner(mode, map);
    }

    public static void Draw()
    {
        float age = Time.unscaledTime - shownAt;
        if (title == null || age > 6f || Event.current.type != EventType.Repaint) return;
        // Alpha is a 0.5 s fade-in multiplied by a 1 s fade-out: at age 0.25 it is 0.5, at age 3
        // it is 1, and at age 5.5 it is 0.5.
        float a = Mathf.Clamp01(age / 0.5f) * Mathf.Clamp01((6f - age) / 1f);
        // Sizes are designed for a 1080-pixel-tall screen; at 720 the scale is about 0.667, which
        // gives 52 and 23 point fonts.
        float s = Screen.height / 1080f;
        if (big == null)
        {
            big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        }
        big.fontSize = Mathf.RoundToInt(78f * s);
        small.fontSize = Mathf.RoundToInt(34f * s);
        float cy = Screen.height * 0.26f;
        var prevColor = GUI.color;
        DrawCentered(new Rect(0, cy - 50 * s, Screen.width, 100 * s), title, big, new Color(1f, 1f, 1f, a), s);
        var tint = Plugin.EnemyGlowColor.Value;
        // The subtitle uses the enemy glow colour moved 35% of the way toward white.
        DrawCentered(new Rect(0, cy + 45 * s, Screen.width, 50 * s), subtitle, small,
            new Color(Mathf.Lerp(tint.r, 1f, 0.35f), Mathf.Lerp(tint.g, 1f, 0.35f), Mathf.Lerp(tint.b, 1f, 0.35f), a), s);
        GUI.color = prevColor;
    }

    // Dark drop shadow behind bright text.
    static void DrawCentered(Rect rect, string text, GUIStyle style, Color color, float scale)
    {
        // The shadow offset grows with the screen but never drops below 2 pixels; at scale 1 it is
        // 3.
        float offset = Mathf.Max(2f, 3f * scale);
        GUI.color = new Color(0f, 0f, 0f, color.a * 0.7f);
        GUI.Label(new Rect(rect.x + offset, rect.y + offset, rect.width, rect.height), text, style);
        GUI.color = color;
        GUI.Label(rect, text, style);
    }
}
