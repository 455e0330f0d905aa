using UnityEngine;

namespace VoidGuns.Content
{
    // The overheat gauge is drawn with IMGUI and shown only while a heat gun is held with the cursor locked.
    // It is a thin bar under the crosshair that shifts from cyan to amber to red as heat rises.
    // While overheated, the bar flashes red and the word OVERHEATED is shown.
    // The whole gauge fades in by alpha as heat builds.
    internal static class HeatBar
    {
        private static GUIStyle label;

        public static void Draw()
        {
            Blaster gun = Blaster.HeldLocal;
            // Kinetic and thrown weapons have no heat; drawing only on Repaint avoids drawing the
            // gauge more than once per frame.
            if (gun == null || gun.Def.Kinetic || gun.Def.Thrown || Event.current.type != EventType.Repaint || Cursor.lockState != CursorLockMode.Locked || !Plugin.HeatBarShown.Value || PvpHud.ScoreboardHeld)
            {
                return;
            }

            // Sizes are set for a 1080-pixel-high screen and scale with height; at 2160 the bar is
            // 300 by 12 pixels.
            float scale = Screen.height / 1080f;
            float width = 150f * scale;
            float height = 6f * scale;
            float x = (Screen.width - width) * 0.5f;
            float y = Screen.height * 0.5f + 70f * scale;
            float heat = gun.Overheat;
            bool hot = gun.Overheated;
            // Alpha rises from 0.25 at zero heat to 0.9 at heat 0.33 and above, because of the
            // factor of 3.
            float alpha = hot ? 0.95f : Mathf.Lerp(0.25f, 0.9f, Mathf.Clamp01(heat * 3f));

            Color before = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, alpha * 0.6f);
            GUI.DrawTexture(new Rect(x - 1f, y - 1f, width + 2f, height + 2f), Texture2D.whiteTexture);
            // The colour runs cyan to amber over heat 0 to 0.6, then amber to red over 0.6 to 1;
            // when overheated it pulses red at twice a second.
            Color fill = hot ? Color.Lerp(new Color(1f, 0.15f, 0.1f), new Color(1f, 0.6f, 0.5f), Mathf.PingPong(Time.unscaledTime * 4f, 1f))
                : heat < 0.6f ? Color.Lerp(new Color(0.35f, 0.85f, 1f), new Color(1f, 0.6f, 0.1f), heat / 0.6f)
                : Color.Lerp(new Color(1f, 0.6f, 0.1f), new Color(1f, 0.15f, 0.1f), (heat - 0.6f) / 0.4f);
            fill.a = alpha;
            GUI.color = fill;
            // Clamps the fill so a heat value outside 0 to 1 cannot draw past the bar's frame.
            GUI.DrawTexture(new Rect(x, y, width * Mathf.Clamp01(heat), height), Texture2D.whiteTexture);
            if (hot)
            {
                if (label == null)
                {
                    label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontStyle = FontStyle.Bold };
                }

                label.fontSize = Mathf.RoundToInt(13f * scale);
                GUI.color = new Color(1f, 0.35f, 0.25f, 0.95f);
                GUI.Label(new Rect(x - 50f * scale, y - 22f * scale, width + 100f * scale, 20f * scale), "OVERHEATED", label);
            }

            // Restores GUI.color so later IMGUI drawing is not tinted by the gauge.
            GUI.color = before;
        }
    }
}
