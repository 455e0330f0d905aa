/*
 * Shows a full-width banner for an encounter event. Show stores the message, level and start time
 * and plays a sound. Draw, called on each GUI event, renders only on Repaint. The banner fades in
 * over 0.2 s, holds for 3.4 s and fades out over 0.7 s, scaled to the screen height against 1080.
 */
using System;
using FMOD.Studio;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using RuntimeAssets;
using Object = UnityEngine.Object;

namespace VoidGuns.Content
{
    /// <summary>Screen banner for an encounter event, tinted by its level. A good event plays a
    /// power-cell sound, any other level the alarm.</summary>
    internal static class AlertBanner
    {
        private const float FadeIn = 0.2f, Hold = 3.4f, FadeOut = 0.7f;
        /// <summary>
        /// Starts far in the past, so the banner's age exceeds its 4.3-second lifetime and nothing
        /// draws before the first Show.
        /// </summary>
        private static float shownAt = -100f;
        private static string text;
        private static AlertLevel level;
        /// <summary>
        /// Built lazily inside Draw, because GUI.skin is only usable during a GUI call.
        /// </summary>
        private static GUIStyle style;

        public static void Show(string message, AlertLevel alertLevel)
        {
            text = message;
            level = alertLevel;
            shownAt = Time.unscaledTime;
            if (alertLevel == AlertLevel.Good) ShotEffects.PlayLocal("rifle-power-cell-insert", 0.7f);
            else Alarm.Play();
        }

        public static void Draw()
        {
            float age = Time.unscaledTime - shownAt;
            if (string.IsNullOrEmpty(text) || age > FadeIn + Hold + FadeOut || Event.current.type != EventType.Repaint) return;
            // Example: at age 0.1 s, a = 0.5. At age 3.95 s, a = 1 - (3.95 - 3.6) / 0.7 = 0.5.
            float a = age < FadeIn ? age / FadeIn : age < FadeIn + Hold ? 1f : 1f - (age - FadeIn - Hold) / FadeOut;
            float z = Screen.height / 1080f;
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            style.fontSize = Mathf.RoundToInt(34f * z);
            Color tint = level == AlertLevel.Danger ? new Color(1f, 0.28f, 0.22f)
                : level == AlertLevel.Warning ? new Color(1f, 0.62f, 0.15f)
                : new Color(0.35f, 1f, 0.55f);
            // Danger and Warning banners flicker between 75% and 100% brightness for their first
            // 1.5 s. Good banners stay steady.
            float pulse = level != AlertLevel.Good && age < 1.5f
                ? 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(age * 9f)) : 1f;

            // The band's vertical centre is at 20% of the height.
            var band = new Rect(0f, Screen.height * 0.2f - 32f * z, Screen.width, 64f * z);
            var keep = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.45f * a);
            GUI.DrawTexture(band, Texture2D.whiteTexture);
            GUI.color = new Color(tint.r, tint.g, tint.b, 0.9f * a);
            GUI.DrawTexture(new Rect(0f, band.y, Screen.width, 2f * z), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0f, band.yMax - 2f * z, Screen.width, 2f * z), Texture2D.whiteTexture);
            GUI.color = new Color(0f, 0f, 0f, 0.8f * a);
            // Black copy offset by 2 scaled pixels, drawn first as a drop shadow under the tinted
            // text.
            GUI.Label(new Rect(band.x + 2f * z, band.y + 2f * z, band.width, band.height), text.ToUpperInvariant(), style);
            GUI.color = new Color(tint.r * pulse, tint.g * pulse, tint.b * pulse, a);
            GUI.Label(band, text.ToUpperInvariant(), style);
            // Restores the caller's GUI colour so later GUI drawing isn't tinted.
            GUI.color = keep;
        }
    }
}
